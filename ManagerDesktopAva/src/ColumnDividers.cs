using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using ManagerDesktop.Services;
using Brushes = Avalonia.Media.Brushes;

namespace ManagerDesktop.Ava
{
    // Column widths with dividers you can drag and a saved memory of where each
    // ended up, which Avalonia's grid does not give. Reorder stays with the grid
    // itself: a press within Grip pixels of a divider belongs to this class,
    // a press anywhere else on a header still reorders.
    public sealed class ColumnDividers
    {
        const double Grip = 5; // pixels either side of a divider still counted as this class's

        readonly DataGrid _grid;
        readonly string _table;
        Drag _drag;
        DataGridColumnHeader _cursorOn;

        ColumnDividers(DataGrid grid, string table)
        {
            _grid = grid;
            _table = table;
            // Saved widths are applied once, to the columns present now. Columns added later do
            // not get them.
            ApplySaved();

            // Tunnel, so a press on a divider is taken before the header handles it.
            grid.AddHandler(InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel);
            grid.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel);
            grid.AddHandler(InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel);
            // A drag that loses capture still ends properly: the star weight comes back and the
            // widths are saved.
            grid.PointerCaptureLost += (_, _) => EndDrag();
        }

        /// <summary>
        /// Lets every column in the grid be dragged to any width and remembered.
        /// A star column beside a dragged divider is held in pixels for the drag
        /// and gets its weight back afterwards.
        /// </summary>
        public static void Attach(DataGrid grid, string table) => new ColumnDividers(grid, table);

        void ApplySaved()
        {
            var saved = ColumnWidths.For(_table);
            foreach (var column in _grid.Columns)
            {
                // Star columns and fixed-width columns keep their declared width. A saved width is
                // clamped, so changed limits still hold.
                if (!column.Width.IsStar && Sizable(column) &&
                    saved.TryGetValue((string)column.Header, out var width))
                {
                    column.Width = new DataGridLength(Math.Clamp(width, MinOf(column), MaxOf(column)));
                }
            }
        }

        void OnPressed(object sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(_grid).Properties.IsLeftButtonPressed)
            {
                return;
            }

            var line = LineAt(e);
            if (line == null)
            {
                return;
            }

            // Two columns cannot trade once one of them is in star units.
            var star = line.Left.Width.IsStar ? line.Left : line.Right.Width.IsStar ? line.Right : null;
            // Kept so EndDrag can give the star column its weight back.
            var starValue = star != null ? star.Width.Value : 0;
            if (star != null)
            {
                // Pinned to its current pixels so Resize can trade pixels with it.
                star.Width = new DataGridLength(star.ActualWidth);
            }

            _drag = new Drag(line.Left, line.Right, e.GetPosition(_grid).X,
                line.Left.ActualWidth, line.Right.ActualWidth, star, starValue);
            // Capture keeps move and release events coming to the grid once the pointer leaves the
            // header.
            e.Pointer.Capture(_grid);
            _grid.Cursor = SizeCursor.Value;
            // Marked handled so the header does not also start a reorder.
            e.Handled = true;
        }

        void OnMoved(object sender, PointerEventArgs e)
        {
            if (_drag != null)
            {
                // Measured from the press, not the last move, so every width comes from Left0 and
                // Right0 and clamping never builds up.
                Resize(_drag, e.GetPosition(_grid).X - _drag.StartX);
                e.Handled = true;
                return;
            }

            // Without this a divider offers no hint it can be taken hold of.
            var line = LineAt(e);
            if (line != null)
            {
                if (!ReferenceEquals(_cursorOn, line.Header))
                {
                    ClearCursor();
                }
                _cursorOn = line.Header;
                line.Header.Cursor = SizeCursor.Value;
                e.Handled = true;
            }
            else
            {
                ClearCursor();
            }
        }

        void OnReleased(object sender, PointerReleasedEventArgs e)
        {
            if (_drag == null)
            {
                return;
            }
            EndDrag();
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        void EndDrag()
        {
            var drag = _drag;
            if (drag == null)
            {
                return;
            }
            // Cleared first so a second call, such as from PointerCaptureLost when capture is
            // released, does nothing.
            _drag = null;
            _grid.ClearValue(InputElement.CursorProperty);

            // The star column keeps its weight - only the pixel columns were resized.
            if (drag.Star != null)
            {
                drag.Star.Width = new DataGridLength(drag.StarValue, DataGridLengthUnitType.Star);
            }
            Remember(drag.Left, drag.Right);
        }

        // Both columns must have somewhere to give or take - that is what keeps
        // them trading rather than just shifting position in the header.
        void Resize(Drag d, double dx)
        {
            // The sum Left0 + Right0 stays fixed. For example, Left0 100 and Right0 80, each
            // limited to 20-300, give floor max(-80, -220) = -80 and ceiling min(200, 60) = 60.
            var floor = Math.Max(MinOf(d.Left) - d.Left0, d.Right0 - MaxOf(d.Right));
            var ceiling = Math.Min(MaxOf(d.Left) - d.Left0, d.Right0 - MinOf(d.Right));
            dx = Math.Max(floor, Math.Min(ceiling, dx));
            d.Left.Width = new DataGridLength(d.Left0 + dx);
            d.Right.Width = new DataGridLength(d.Right0 - dx);
        }

        // Both widths, so a drag that changed two columns is remembered as a pair
        // rather than one half of a rearrangement.
        void Remember(params DataGridColumn[] columns)
        {
            var sizes = new Dictionary<string, double>();
            foreach (var column in columns)
            {
                if (!column.Width.IsStar && column.Header is string name)
                {
                    // Rounded to whole pixels. A star column has its weight back by now and is
                    // skipped, so only the pixel column is saved.
                    sizes[name] = Math.Round(column.ActualWidth);
                }
            }
            if (sizes.Count > 0)
            {
                ColumnWidths.Remember(_table, sizes);
            }
        }

        // The divider under the pointer, as the columns on either side of it, or null.
        Line LineAt(PointerEventArgs e)
        {
            // Passing true lets the source itself count when it is the header.
            var header = (e.Source as Visual)?.FindAncestorOfType<DataGridColumnHeader>(true);
            if (header == null)
            {
                return null;
            }
            var column = ColumnOf(header);
            if (column == null)
            {
                return null;
            }

            // Only the divider on either side of the pointer's own cell counts,
            // so a neighbouring line's grip cannot capture what is being pressed.
            var x = e.GetPosition(header).X;
            // Ordered by DisplayIndex, because a reorder changes the display order but not the
            // collection order.
            var visible = _grid.Columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayIndex).ToList();
            var at = visible.IndexOf(column);
            DataGridColumn left;
            DataGridColumn right;
            // With a 120-pixel header and Grip 5, x from 115 grabs the right divider and x up to 5
            // grabs the left. On a header under 10 pixels wide, the right divider wins.
            if (header.Bounds.Width - x <= Grip)
            {
                left = column;
                right = at + 1 < visible.Count ? visible[at + 1] : null;
            }
            else if (x <= Grip)
            {
                left = at > 0 ? visible[at - 1] : null;
                right = column;
            }
            else
            {
                return null;
            }
            // The outer edge of the first or last visible column has no neighbour and gives null.
            return left != null && right != null && Trades(left, right)
                ? new Line(left, right, header)
                : null;
        }

        // Matched by header rather than position, which is unambiguous while
        // every header carries a different name.
        DataGridColumn ColumnOf(DataGridColumnHeader header) =>
            header.Content is string name
                ? _grid.Columns.FirstOrDefault(c => c.IsVisible && Equals(c.Header, name))
                : null;

        bool Trades(DataGridColumn left, DataGridColumn right)
        {
            // Not two star columns: neither has a pixel width to trade.
            if (left.Width.IsStar && right.Width.IsStar)
            {
                return false;
            }
            // A star column can trade because OnPressed pins it to pixels for the drag.
            return (left.Width.IsStar || Sizable(left)) && (right.Width.IsStar || Sizable(right));
        }

        /// <summary>
        /// A string header is needed because widths are saved under that name. Equal min and max
        /// means a fixed column.
        /// </summary>
        bool Sizable(DataGridColumn c) => c.Header is string && MaxOf(c) > MinOf(c);
        /// <summary>
        /// A MinWidth of zero or below falls back to the grid's minimum. MaxOf takes the tighter of
        /// the two maximums.
        /// </summary>
        double MinOf(DataGridColumn c) => c.MinWidth > 0 ? c.MinWidth : _grid.MinColumnWidth;
        double MaxOf(DataGridColumn c) => Math.Min(c.MaxWidth, _grid.MaxColumnWidth);

        void ClearCursor()
        {
            _cursorOn?.ClearValue(InputElement.CursorProperty);
            _cursorOn = null;
        }

        static readonly Lazy<Cursor> SizeCursor = new(() => new Cursor(StandardCursorType.SizeWestEast));
        sealed record Line(DataGridColumn Left, DataGridColumn Right, DataGridColumnHeader Header);
        sealed record Drag(DataGridColumn Left, DataGridColumn Right, double StartX,
            double Left0, double Right0, DataGridColumn Star, double StarValue);
    }
}
