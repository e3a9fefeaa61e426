using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava
{
    /// <summary>
    /// A thin banner shown when AppUpdates has learned a newer release is
    /// available. Hidden otherwise, so each app can simply drop it into whatever
    /// page notices should appear on — it makes no layout or signature changes.
    /// </summary>
    public sealed class UpdateBanner : UserControl
    {
        private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#93C5FD"));
        private readonly TextBlock _text;
        private readonly HyperlinkButton _link;

        public UpdateBanner()
        {
            // Starts hidden so the banner takes no space on the page until Refresh finds a newer
            // release.
            IsVisible = false;

            // Wrapping keeps the long message from widening whatever page hosts the banner.
            _text = new TextBlock { Foreground = TextBrush, FontSize = 13, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            _link = DownloadLink.Create(13, TextBrush);

            var icon = new TextBlock { Text = "🔔 ", FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(icon, Dock.Left);

            var stack = new StackPanel();
            stack.Children.Add(_text);
            stack.Children.Add(_link);

            var panel = new DockPanel();
            panel.Children.Add(icon);
            panel.Children.Add(stack);

            Content = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#1A3B82F6")),
                BorderBrush = new SolidColorBrush(Color.Parse("#3B82F6")),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 10),
                Child = panel,
            };

            // Subscribe only while on screen. Refreshing on attach catches any release learned
            // while the banner was detached.
            AttachedToVisualTree += (_, _) =>
            {
                AppUpdates.Changed += OnChanged;
                Refresh();
            };
            // Unhooking here keeps the static event from holding a removed banner alive and
            // refreshing it off screen.
            DetachedFromVisualTree += (_, _) => AppUpdates.Changed -= OnChanged;
        }

        /// <summary>The banner's main text.</summary>
        internal string Text => _text.Text ?? "";

        // A background task can raise this, so marshal to the UI thread.
        private void OnChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);

        /// <summary>Shows or hides the banner to match <see cref="AppUpdates.Latest"/>.</summary>
        internal void Refresh()
        {
            var latest = AppUpdates.Latest;
            // Null means no newer release is known. The banner then hides and keeps its last text
            // and link untouched.
            IsVisible = latest is not null;
            if (latest is null) return;

            _text.Text = Message(latest);
            // The platform-correct installer, with a "Show all downloads" fallback.
            DownloadLink.Point(_link, 13, TextBrush);
        }

        /// <summary>Pure, so its content is easy to assert on.</summary>
        public static string Message(string latest) =>
            $"A new version of {AppUpdates.AppName} ({latest}) is available. To install it, choose " +
            "Help › Update to Latest Version, or download the installer from our website and run it:";
    }
}
