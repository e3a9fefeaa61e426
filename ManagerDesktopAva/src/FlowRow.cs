using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace ManagerDesktop.Ava;

/// <summary>
/// Lays children out left to right at their natural width, wrapping onto extra
/// rows when the line runs out of room.
/// </summary>
public class FlowRow : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
    AvaloniaProperty.Register<FlowRow, double>(nameof(Spacing), 0);

    public static readonly StyledProperty<double> LineSpacingProperty =
    AvaloniaProperty.Register<FlowRow, double>(nameof(LineSpacing), 0);

    static FlowRow()
    {
        AffectsMeasure<FlowRow>(SpacingProperty, LineSpacingProperty);
        // Toggling PushRight on a child re-arranges this panel but does not re-measure it, since
        // line breaks do not depend on it.
        AffectsParentArrange<FlowRow>(PushRightProperty);
    }

    public double Spacing     { get => GetValue(SpacingProperty);     set => SetValue(SpacingProperty, value); }
    public double LineSpacing { get => GetValue(LineSpacingProperty); set => SetValue(LineSpacingProperty, value); }

    /// <summary>
    /// Marks a child that should end up pushed to the right edge of whatever its
    /// line occupies — after the wrap decision. The slack of the line is put
    /// in front of it.
    /// </summary>
    public static readonly AttachedProperty<bool> PushRightProperty =
    AvaloniaProperty.RegisterAttached<FlowRow, Control, bool>("PushRight");

    public static bool GetPushRight(Control control) => control.GetValue(PushRightProperty);
    public static void SetPushRight(Control control, bool value) => control.SetValue(PushRightProperty, value);

    /// <summary>
    /// Natural width of each visible child, rebuilt on every measure. Lines and WidthOn read it, so
    /// arrange relies on the latest measure.
    /// </summary>
    private readonly Dictionary<Control, double> _natural = new();

    protected override Size MeasureOverride(Size availableSize)
    {
        _natural.Clear();
        // Measured unconstrained first, so each child reports its natural width
        // rather than a width already wrapped against the row.
        foreach (var child in Children)
            if (child.IsVisible)
            {
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                _natural[child] = child.DesiredSize.Width;
            }

        double width = 0, height = 0;
        foreach (var line in Lines(availableSize.Width))
        {
            // A child wider than the whole row cannot be fitted - it is the only
            // thing on its line - so let it wrap itself against the width it has.
            if (line.Count == 1 && _natural[line[0]] > availableSize.Width)
                line[0].Measure(availableSize);

            // Widths 40 and 60 with Spacing 8 give a line of 108.
            width  = Math.Max(width, line.Sum(c => WidthOn(c, availableSize.Width)) + Spacing * (line.Count - 1));
            height += line.Max(c => c.DesiredSize.Height);
        }
        // Spacing goes only between lines, so three lines with LineSpacing 4 add 8. With no lines
        // nothing is added.
        height += LineSpacing * Math.Max(0, Lines(availableSize.Width).Count - 1);

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        foreach (var line in Lines(finalSize.Width))
        {
            var used = line.Sum(c => WidthOn(c, finalSize.Width)) + Spacing * (line.Count - 1);
            var height = line.Max(c => c.DesiredSize.Height);

            // Where the slack goes. Settled here, after the wrap decision, and
            // from the width each child will actually have.
            int pushed = line.FindIndex(GetPushRight);

            double x = 0;
            for (int i = 0; i < line.Count; i++)
            {
                // Only the first PushRight child on a line gets the slack, because FindIndex gives
                // -1 when none is marked. With a row of 300 and 200 used, 100 goes in front of it.
                // An overfull line adds nothing.
                if (i == pushed) x += Math.Max(0, finalSize.Width - used);
                var child = line[i];
                var width = WidthOn(child, finalSize.Width);
                var childHeight = child.DesiredSize.Height;
                // Shorter children are centred vertically within the tallest one on their line.
                child.Arrange(new Rect(x, y + (height - childHeight) / 2, width, childHeight));
                x += width + Spacing;
            }
            y += height + LineSpacing;
        }
        return finalSize;
    }

    /// <summary>Rounding tolerance when deciding whether a child still fits on a line.</summary>
    private const double Slack = 0.5;

    /// <summary>
    /// Greedy wrapping: a new line always takes at least one child, even one wider than the row.
    /// Children with no recorded width, or a width of zero, are left out of every line.
    /// </summary>
    private List<List<Control>> Lines(double width)
    {
        var lines = new List<List<Control>>();
        List<Control>? current = null;
        double used = 0;

        foreach (var child in Children)
        {
            // Unmeasured children have no width yet - MeasureOverride skips any
            // not visible.
            if (!child.IsVisible) continue;
            if (!_natural.TryGetValue(child, out var w) || w <= 0) continue;

            // With a row of 100, a total of 100.4 still fits on the line, while 100.6 wraps.
            if (current is not null && used + Spacing + w > width + Slack)
                current = null;

            if (current is null)
            {
                current = new List<Control>();
                lines.Add(current);
                used = w;
            }
            else used += Spacing + w;
            current.Add(child);
        }
        return lines;
    }

    /// <summary>
    /// Capped at the row width to match the re-measure of a child that is wider than the row.
    /// </summary>
    private double WidthOn(Control child, double rowWidth)
        => Math.Min(_natural[child], rowWidth);
}
