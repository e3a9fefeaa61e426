/*
 * Shows a DialogBase in the window's overlay layer instead of in a separate window: a dimmed
 * border covering the whole layer wraps a centred, scrolling card that holds the dialog. The
 * returned task completes with whatever the dialog passes to Close. At that point the overlay is
 * removed and the bounds handler is detached. RegisterRoot supplies a fallback visual for calls
 * that give no owner. DialogParts holds small shared control builders and ComboBox helpers that
 * work through each item's Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using System.Threading.Tasks;

namespace ManagerDesktop.Ava.Dialogs;

public static class DialogHost {
    private static Visual? _root;

    public static void RegisterRoot(Visual root) {
        _root = root;
    }

    public static Task<object?> ShowAsync(Visual? owner, DialogBase dialog) {
        // The layer is looked up from the owner, else the registered root, else the dialog itself.
        // When none is found, nothing is shown and the task completes at once with null, which
        // ShowDialog<bool> turns into false.
        var layer = OverlayLayer.GetOverlayLayer(owner ?? _root ?? dialog);
        if (layer == null)
            return Task.FromResult<object?>(null);

        // Alpha 176 of 255 darkens the window behind by about two thirds. The theme brushes fall
        // back to fixed colours when their keys are missing, and the card is capped at 560 by 720
        // with vertical scrolling for taller content.
        var scrim = new Border {
            Background = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)),
            IsHitTestVisible = true,
            Child = new Border {
                Background = Brush("SurfaceBrush", layer, Color.Parse("#161616")),
                BorderBrush = Brush("PanelBorderBrush", layer, Color.Parse("#2A2A2A")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16),
                MaxWidth = 560,
                MaxHeight = 720,
                Child = new ScrollViewer {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = dialog,
                },
            },
        };

        // The scrim is sized explicitly to the layer and resized on every Bounds change, so it
        // keeps covering the window when the window is resized.
        void Fit() {
            scrim.Width = layer.Bounds.Width;
            scrim.Height = layer.Bounds.Height;
        }

        Fit();
        void OnBounds(object? _, AvaloniaPropertyChangedEventArgs e) {
            if (e.Property == Visual.BoundsProperty)
                Fit();
        }
        layer.PropertyChanged += OnBounds;
        layer.Children.Add(scrim);

        var tcs = new TaskCompletionSource<object?>();
        // DialogBase clears Closed after raising it, so this cleanup runs once. The overlay is
        // removed before the awaiting caller resumes.
        dialog.Closed += result => {
            layer.PropertyChanged -= OnBounds;
            layer.Children.Remove(scrim);
            tcs.TrySetResult(result);
        };
        return tcs.Task;
    }

    private static IBrush Brush(string key, Visual from, Color fallback) {
        // The resource must both exist and be an IBrush; a value of any other type under that key
        // also falls back.
        if (from.TryFindResource(key, out var value) && value is IBrush brush)
            return brush;
        return new SolidColorBrush(fallback);
    }
}

public static class DialogParts {
    public static TextBlock Label(string text) => new() {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 0, 0, 4),
        Foreground = Brushes.Gray,
    };

    public static TextBlock Hint(string text) => new() {
        Text = text,
        FontSize = 11,
        Foreground = Brushes.Gray,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0),
    };

    public static Control Spaced(Control c) {
        c.Margin = new Thickness(0, 14, 0, 4);
        return c;
    }

    public static Border Rule() => new() {
        BorderBrush = Brushes.DimGray,
        BorderThickness = new Thickness(0, 1, 0, 0),
        Margin = new Thickness(0, 18, 0, 14),
    };

    public static void SelectTag<T>(ComboBox box, T tag) {
        // Items are matched with object.Equals on their Tag. With no match the first ComboBoxItem
        // is selected, and a box with no such items ends with no selection.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(c =>
            Equals(c.Tag, tag)) ?? box.Items.OfType<ComboBoxItem>().FirstOrDefault();
    }

    public static T SelectedTag<T>(ComboBox box, T fallback) {
        // The fallback is returned when nothing is selected, the item is not a ComboBoxItem, or
        // the Tag has another type, e.g. a string tag read with T as int.
        var tag = (box.SelectedItem as ComboBoxItem)?.Tag;
        return tag is T t ? t : fallback;
    }
}
