using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ManagerDesktop.Ava.Dialogs;
using SkiaSharp;
using System;
using System.IO;

namespace ManagerDesktop.Ava.Pages;

/// <summary>Lets the manager choose the part of a menu photo customers see.</summary>
/// <remarks>
/// The frame is what a customer sees, in colour, and everything around it
/// is shaded, so what is kept and what is cut away are one and the same
/// thing. It is wider than tall.
/// </remarks>
public partial class MenuPhotoCropDialog : DialogBase
{
    public const double StageWidth = 480;
    public const double StageHeight = 360;

    /// <summary>Where the frame sits on the stage.</summary>
    public static readonly Rect Frame = new(40, 30, 400, 300);

    /// <summary>The longest side shown to choose by.</summary>
    /// <remarks>
    /// A bigger picture is decoded at a smaller codec scale rather than at
    /// its full size.
    /// </remarks>
    private const int ShownSide = 2048;

    /// <summary>One press of an arrow key, as a part of the picture.</summary>
    private const double KeyStep = 0.02;

    private const double KeyZoom = 1.10;
    private const double WheelZoom = 1.20;

    public PhotoPart? Part { get; private set; }

    private readonly ChosenPhoto _photo;
    private PhotoPart _part;
    private readonly Canvas _stage;
    private readonly Image _image;
    private readonly Slider _zoom;
    private Point? _dragFrom;
    private bool _showing;

    public MenuPhotoCropDialog(ChosenPhoto photo, PhotoPart? start = null)
    {
        _stage = new Canvas
        {
            Width = StageWidth,
            Height = StageHeight,
            ClipToBounds = true,
            Focusable = true,
            // The stage owns the keys, so it has to be focusable on its own
            // rather than leaving the keys to whichever button holds focus.
            Background = new SolidColorBrush(Color.Parse("#0B0B0B")),
            Cursor = new Cursor(StandardCursorType.SizeAll),
        };
        // Not hit-testable, so presses and wheel turns over the picture reach the stage rather
        // than stopping at the image.
        _image = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        _zoom = new Slider { VerticalAlignment = VerticalAlignment.Center };
        _photo = photo;

        Title = "Choose the part customers see";
        Width = StageWidth + 48;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 6),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Customers see what is inside the frame, on the menu "
                + "and when they open the dish. Drag the photo to move it, "
                + "and zoom to show more or less of it.",
            FontSize = 12,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        // The frame first, so it is behind the picture and the shading.
        _stage.Children.Add(Placed(new Rectangle { Fill = Brushes.White }, Frame));

        // The preview is reduced, but all part arithmetic uses photo.Width and photo.Height, the
        // full upright size, so a part does not depend on the preview's scale.
        _image.Source = photo.Shown;
        RenderOptions.SetBitmapInterpolationMode(_image, BitmapInterpolationMode.HighQuality);
        _stage.Children.Add(_image);

        // Four bands around the frame leave the frame itself uncovered, so only what is cut away
        // is dimmed.
        var shade = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));
        foreach (var side in new[]
        {
            new Rect(0, 0, StageWidth, Frame.Top),
            new Rect(0, Frame.Bottom, StageWidth, StageHeight - Frame.Bottom),
            new Rect(0, Frame.Top, Frame.Left, Frame.Height),
            new Rect(Frame.Right, Frame.Top, StageWidth - Frame.Right, Frame.Height),
        })
            _stage.Children.Add(
                Placed(new Rectangle { Fill = shade, IsHitTestVisible = false }, side));

        // Added last, so the outline sits above both the picture and the shading.
        _stage.Children.Add(Placed(new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF)),
            StrokeThickness = 1,
            IsHitTestVisible = false,
        }, Frame));

        _stage.PointerPressed += PressStage;
        _stage.PointerMoved += DragStage;
        _stage.PointerReleased += (_, e) =>
        {
            // Release ends the drag and gives up the capture taken on press, so later moves
            // without a button do not pan.
            _dragFrom = null;
            e.Pointer.Capture(null);
        };
        // Capture can end without a release reaching the stage, and clearing the drag here stops
        // the next plain move from panning.
        _stage.PointerCaptureLost += (_, _) => _dragFrom = null;
        _stage.PointerWheelChanged += WheelStage;
        _stage.KeyDown += KeyStage;

        panel.Children.Add(new Border
        {
            Width = StageWidth,
            Height = StageHeight,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = _stage,
        });

        var (fit, most) = MenuPhotoCrop.ZoomRange(photo.Width, photo.Height);
        _showing = true;
        _zoom.Maximum = most;
        _zoom.Minimum = fit;
        _showing = false;
        // A panorama cannot be zoomed — it already fills the frame at its
        // widest — but the slider still reads as part of the dialog, so it
        // is disabled rather than hidden, which would move everything below.
        _zoom.IsEnabled = most - fit >= 0.001;
        _zoom.ValueChanged += ZoomChanged;

        var zoomRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        zoomRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        zoomRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        zoomRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var smaller = new TextBlock
        {
            Text = "−",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        var larger = new TextBlock
        {
            Text = "+",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        Grid.SetColumn(_zoom, 1);
        Grid.SetColumn(larger, 2);
        zoomRow.Children.Add(smaller);
        zoomRow.Children.Add(_zoom);
        zoomRow.Children.Add(larger);
        panel.Children.Add(zoomRow);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 14, 0, 0),
        };
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost");
        cancel.Click += (_, _) => Close(false);
        var ok = new Button { Content = "OK" };
        ok.Classes.Add("accent");
        ok.Click += (_, _) =>
        {
            Part = _part;
            Close(true);
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);
        Content = panel;

        // A saved part is clamped to this photo before it is shown, so it never starts outside the
        // picture. With none, the dialog starts from the middle.
        Show(start is { } saved
            ? MenuPhotoCrop.Clamp(saved, photo.Width, photo.Height)
            : MenuPhotoCrop.Middle(photo.Width, photo.Height));

        // Focus only takes once the stage is in the visual tree, so it is asked for on attach,
        // which lets the keys work before any click.
        AttachedToVisualTree += (_, _) =>
            _stage.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    private static Control Placed(Control control, Rect at)
    {
        Canvas.SetLeft(control, at.X);
        Canvas.SetTop(control, at.Y);
        control.Width = at.Width;
        control.Height = at.Height;
        return control;
    }

    private void PressStage(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a drag, and other buttons leave the event unhandled.
        if (!e.GetCurrentPoint(_stage).Properties.IsLeftButtonPressed)
            return;
        _dragFrom = e.GetPosition(_stage);
        // Captured here, so a drag that runs off the edge of the stage keeps
        // moving and can be let go anywhere, rather than the picture
        // stopping dead the moment the pointer leaves it.
        e.Pointer.Capture(_stage);
        // Focus follows a click on the stage, so the arrow and zoom keys act on it afterwards
        // rather than on a button.
        _stage.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        e.Handled = true;
    }

    private void KeyStage(object? sender, KeyEventArgs e)
    {
        // The step is a share of the part's width, so a press moves the same share of what is seen
        // at any zoom, and Shift takes five. With a part 1000 wide, one press is 20 full-picture
        // pixels and Shift 100.
        var step = (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 5 : 1)
            * KeyStep * _part.Width;
        // Keys zoom relative to the current zoom, each + multiplying it by KeyZoom and each −
        // dividing by it, both about the middle.
        var now = MenuPhotoCrop.ZoomOf(_part, _photo.Width, _photo.Height);
        PhotoPart? moved = e.Key switch
        {
            Key.Left => MenuPhotoCrop.Move(_part, step, 0, _photo.Width, _photo.Height),
            Key.Right => MenuPhotoCrop.Move(_part, -step, 0, _photo.Width, _photo.Height),
            Key.Up => MenuPhotoCrop.Move(_part, 0, step, _photo.Width, _photo.Height),
            Key.Down => MenuPhotoCrop.Move(_part, 0, -step, _photo.Width, _photo.Height),
            Key.OemPlus or Key.Add => MenuPhotoCrop.Zoom(_part,
                now * KeyZoom, _photo.Width, _photo.Height, 0.5, 0.5),
            Key.OemMinus or Key.Subtract => MenuPhotoCrop.Zoom(_part,
                now / KeyZoom, _photo.Width, _photo.Height, 0.5, 0.5),
            _ => null,
        };
        // Other keys stay unhandled and pass on to the window.
        if (moved is not { } next)
            return;
        Show(next);
        e.Handled = true;
    }

    private void ZoomChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // Raised while the slider is set from code, so that setting is not fed back as a zoom.
        if (_showing)
            return;
        // Zoomed about the middle, which keeps it where it was.
        Show(MenuPhotoCrop.Zoom(_part, e.NewValue,
            _photo.Width, _photo.Height, 0.5, 0.5));
    }

    /// <summary>
    /// Decodes the picture for the dialog to show: upright, and no bigger
    /// than the stage needs.
    /// </summary>
    /// <remarks>
    /// The codec decodes at the smallest of its scales that still reaches
    /// <see cref="ShownSide"/>; the result is null when the picture cannot be
    /// read.
    /// </remarks>
    public static ChosenPhoto? Read(byte[] bytes, string fileName)
    {
        try
        {
            using var data = SKData.CreateCopy(bytes);
            using var codec = SKCodec.Create(data);
            if (codec is null)
                return null;
            var size = codec.Info.Size;
            // Tries 1/8 to 7/8 in turn and keeps the first, and so smallest, size whose long side
            // reaches ShownSide. If none does, the full size is decoded. An 8000-wide picture
            // gives 1000, 2000, then 3000, which is taken.
            for (var sample = 1; sample < 8; sample++)
            {
                var scaled = codec.GetScaledDimensions(sample / 8f);
                if (Math.Max(scaled.Width, scaled.Height) >= ShownSide)
                {
                    size = scaled;
                    break;
                }
            }
            using var decoded = SKBitmap.Decode(codec, new SKImageInfo(
                size.Width, size.Height, SKImageInfo.PlatformColorType,
                SKAlphaType.Premul));
            if (decoded is null)
                return null;
            var origin = codec.EncodedOrigin;
            var sideways = MenuPhotoFit.Sideways(origin);
            // The upright size comes from the full encoded size, not the decoded one, so parts are
            // measured in full-picture pixels whatever scale was decoded.
            var width = sideways ? codec.Info.Height : codec.Info.Width;
            var height = sideways ? codec.Info.Width : codec.Info.Height;
            // Caps the preview's long side at ShownSide without enlarging, so a 3000-wide decode
            // gives a scale of about 0.683 and a 2048-wide preview. The sides below swap when
            // sideways, and each is at least 1.
            var scale = Math.Min(1.0, ShownSide / (double)Math.Max(decoded.Width, decoded.Height));
            var shownWidth = Math.Max(1, (int)Math.Round((sideways ? decoded.Height : decoded.Width) * scale));
            var shownHeight = Math.Max(1, (int)Math.Round((sideways ? decoded.Width : decoded.Height) * scale));
            using var upright = MenuPhotoFit.Upright(decoded, origin, sideways,
                shownWidth, shownHeight, SKColors.White);
            // Upright clears to white first, so transparent areas come out white in the JPEG the
            // preview is read from.
            using var encoded = upright.Encode(SKEncodedImageFormat.Jpeg, 90);
            if (encoded is null)
                return null;
            using var stream = new MemoryStream(encoded.ToArray());
            // The original bytes are kept for storing, and only the preview is the reduced copy.
            return new ChosenPhoto(bytes, fileName, new Bitmap(stream), width, height);
        }
        catch
        {
            // Any failure while reading counts as unreadable, the same as a null codec.
            return null;
        }
    }
}
