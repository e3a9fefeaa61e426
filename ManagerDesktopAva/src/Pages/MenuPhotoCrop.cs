using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace ManagerDesktop.Ava.Pages
{
    /// <summary>The rectangle a menu photo is cropped to: X and Y are its top-left corner
    /// in the picture's pixels, Width and Height its size.</summary>
    public readonly record struct PhotoPart(double X, double Y, double Width, double Height);

    /// <summary>Crop geometry for menu photos. Every crop has a 4:3 shape; its width lies
    /// between a floor and the widest 4:3 area that fits the picture.</summary>
    public static class MenuPhotoCrop
    {
        /// <summary>The largest zoom: the narrowest crop is a quarter of the widest.</summary>
        public const double MaxZoom = 4;

        /// <summary>The narrowest crop width, unless the widest area is narrower still.</summary>
        public const double MinWidth = 480;

        private static double HeightOf(double width) => width * 3 / 4;   // 4:3
        private static double WidthOf(double height) => height * 4 / 3;

        /// <summary>The widest and narrowest crop width inside a picture that is
        /// width × height, and the larger of its width and the 4:3 width of its height.</summary>
        public static (double Widest, double Narrowest, double Whole) Widths(double width, double height)
        {
            // Example: for 1600 × 900 the widest is min(1600, 1200) = 1200, the narrowest is
            // min(1200, max(300, 480)) = 480, and Whole is 1600.
            double widest = Math.Min(width, WidthOf(height));
            // A quarter of the widest, but not below MinWidth and not above the widest.
            double narrowest = Math.Min(widest, Math.Max(widest / MaxZoom, MinWidth));
            // Whole can be wider than Widest. At 1600 its 4:3 height is 1200, which is taller than
            // a 900-high picture.
            return (widest, narrowest, Math.Max(width, WidthOf(height)));
        }

        /// <summary>The widest area there is, centred in the picture.</summary>
        public static PhotoPart Middle(double width, double height)
        {
            // Example: 1600 × 900 gives 200, 0, 1200, 900.
            double w = Widths(width, height).Widest, h = HeightOf(w);
            return new((width - w) / 2, (height - h) / 2, w, h);
        }

        /// <summary>The area with its width held to the allowed range, its height set to
        /// 4:3 of that width, and its position kept inside the picture where it fits.</summary>
        public static PhotoPart Clamp(PhotoPart part, double width, double height)
        {
            // With room of zero or more, this keeps the position in 0..room. With negative room,
            // when the area is larger than the picture, it keeps it in room..0 so the area still
            // covers the picture.
            double Within(double at, double room) =>
                Math.Min(Math.Max(at, Math.Min(0, room)), Math.Max(0, room));

            var (widest, narrowest, whole) = Widths(width, height);
            // The width may go up to Whole, so the area can extend past the picture.
            double w = Math.Min(whole, Math.Max(narrowest, part.Width));
            double h = HeightOf(w);
            return new(Within(part.X, width - w), Within(part.Y, height - h), w, h);
        }

        /// <summary>The area moved by dx and dy, then clamped.</summary>
        public static PhotoPart Move(PhotoPart part, double dx, double dy, double width, double height) =>
            Clamp(part with { X = part.X + dx, Y = part.Y + dy }, width, height);

        /// <summary>The zoom factor of this area: the widest area is 1.</summary>
        public static double ZoomOf(PhotoPart part, double width, double height) =>
            Widths(width, height).Widest / part.Width;

        /// <summary>The smallest and largest zoom factor the slider may be set to.</summary>
        public static (double Narrowest, double Widest) ZoomRange(double width, double height)
        {
            var (widest, narrowest, whole) = Widths(width, height);
            // Example: 1600 × 900 gives 1200 / 1600 = 0.75 and 1200 / 480 = 2.5.
            return (widest / whole, widest / narrowest);
        }

        /// <summary>The area at another zoom factor, about a focus point given as the
        /// fraction of its width from the left and of its height from the top (the middle
        /// by default), so that the point stays in place; then clamped.</summary>
        public static PhotoPart Zoom(PhotoPart part, double zoom, double width, double height,
                                     double fx = 0.5, double fy = 0.5)
        {
            var (widest, narrowest, whole) = Widths(width, height);
            // A zoom of 0 gives infinity, which is held to Whole. A negative zoom is held to the
            // narrowest.
            double w = Math.Min(whole, Math.Max(narrowest, widest / zoom));
            double px = part.X + fx * part.Width, py = part.Y + fy * part.Height;
            // Example: 200, 0, 1200, 900 at zoom 2 about the middle keeps the point at 800, 450
            // and gives 500, 225, 600, 450.
            return Clamp(new(px - fx * w, py - fy * HeightOf(w), w, HeightOf(w)), width, height);
        }

        /// <summary>Whether the area is the whole picture, compared within half a pixel.</summary>
        public static bool IsWhole(PhotoPart part, double width, double height) =>
            Math.Abs(part.X) < 0.5 && Math.Abs(part.Y) < 0.5
            && Math.Abs(part.Width - width) < 0.5 && Math.Abs(part.Height - height) < 0.5;
    }

    /// <summary>A chosen menu photo: Bytes is the encoded image, FileName its name, Shown
    /// the bitmap displayed for it, and Width and Height its size in pixels.</summary>
    public sealed record ChosenPhoto(
        byte[] Bytes,
        string FileName,
        Bitmap Shown,
        int Width,
        int Height);
}
