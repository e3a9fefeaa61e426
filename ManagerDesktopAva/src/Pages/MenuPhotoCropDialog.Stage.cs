using Avalonia.Controls;
using Avalonia.Input;
using System;

namespace ManagerDesktop.Ava.Pages;

public partial class MenuPhotoCropDialog
{
    private void DragStage(object? sender, PointerEventArgs e)
    {
        if (_dragFrom is not { } from)
            return;
        var at = e.GetPosition(_stage);
        // Stage pixels become picture pixels at the part's scale, and the part moves against the
        // pointer, so the photo follows it under the frame.
        var perPixel = _part.Width / Frame.Width;
        Show(MenuPhotoCrop.Move(_part, -(at.X - from.X) * perPixel, -(at.Y - from.Y) * perPixel,
            _photo.Width, _photo.Height));
        _dragFrom = at;
        e.Handled = true;
    }

    private void WheelStage(object? sender, PointerWheelEventArgs e)
    {
        // Each notch zooms by WheelZoom about the pointer, so the spot under it stays put.
        var p = e.GetPosition(_stage);
        var fx = (p.X - Frame.X) / Frame.Width;
        var fy = (p.Y - Frame.Y) / Frame.Height;
        var zoom = MenuPhotoCrop.ZoomOf(_part, _photo.Width, _photo.Height)
            * Math.Pow(WheelZoom, e.Delta.Y);
        Show(MenuPhotoCrop.Zoom(_part, zoom, _photo.Width, _photo.Height, fx, fy));
        e.Handled = true;
    }

    /// <summary>Places the picture so the part fills the frame, and moves the slider to match.</summary>
    private void Show(PhotoPart part)
    {
        _part = part;
        var scale = Frame.Width / part.Width;
        _image.Width = _photo.Width * scale;
        _image.Height = _photo.Height * scale;
        Canvas.SetLeft(_image, Frame.X - part.X * scale);
        Canvas.SetTop(_image, Frame.Y - part.Y * scale);
        // Set under _showing, so ZoomChanged does not feed the value back as a zoom.
        _showing = true;
        _zoom.Value = MenuPhotoCrop.ZoomOf(part, _photo.Width, _photo.Height);
        _showing = false;
    }
}
