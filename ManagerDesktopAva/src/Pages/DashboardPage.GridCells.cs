/*
 * Builds the cell controls for the dashboard grid and a copy-to-clipboard helper for buttons. The
 * cells bind to the row's data context: the short id cell shows ShortId, and the status badge
 * shows ProgressLabel while taking its style classes from status. BindStatusClasses runs on both
 * the badge border and its label, so styles can target either one by status.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ManagerDesktop;
using ManagerDesktop.Models;
using System;
using System.Threading.Tasks;

namespace ManagerDesktop.Ava.Pages;

public partial class DashboardPage : UserControl
{
    /// <summary>
    /// Each name is a style class that is toggled on when the StrEq converter matches it against
    /// the row's status.
    /// </summary>
    static readonly string[] StatusClasses = { "preparing", "ready", "completed", "cancelled", "timeout" };

    async Task CopyToClipboardAsync(Button btn, string text)
    {
        // Null or empty text leaves both the clipboard and the button label unchanged.
        if (string.IsNullOrEmpty(text)) return;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // Without a top-level or its clipboard, the copy is skipped and the label stays as it is.
        if (clipboard == null) return;
        await clipboard.SetTextAsync(text);

        btn.Content = "✓ Copied";
        // The tick handler stops the timer, so the label returns to "Copy" once, two seconds
        // later.
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) => { btn.Content = "Copy"; timer.Stop(); };
        timer.Start();
    }

    Control BuildShortIdCell()
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            FontSize = 12,
        };
        text.Bind(TextBlock.TextProperty, new Binding("ShortId"));
        // If a resource is missing or has another type, the control keeps its default font or
        // brush.
        if (this.FindResource("MonoFont") is FontFamily mono) text.FontFamily = mono;
        if (this.FindResource("MutedBrush") is IBrush muted) text.Foreground = muted;
        return text;
    }

    Control BuildStatusBadge()
    {
        var badge = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 3, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badge.Classes.Add("st");
        BindStatusClasses(badge);

        var label = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
        };
        badge.Child = label;
        label.Bind(TextBlock.TextProperty, new Binding("ProgressLabel"));
        label.Classes.Add("sttext");
        BindStatusClasses(label);

        return badge;
    }

    void BindStatusClasses(StyledElement target)
    {
        var strEq = this.FindResource("StrEq") as IValueConverter;
        foreach (var status in StatusClasses)
        {
            var binding = new Binding("status") { Converter = strEq, ConverterParameter = status };
            // The class is present while the binding yields true and is removed otherwise.
            target.BindClass(status, binding, null);
        }
    }
}
