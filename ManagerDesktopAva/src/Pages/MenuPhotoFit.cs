using SkiaSharp;
using System;
using System.IO;

namespace ManagerDesktop.Ava.Pages;

/// <summary>
/// Prepares a menu item picture once, where it is chosen, so it is stored
/// upright, cropped to the chosen part and under the size limit.
/// </summary>
/// <remarks>
/// A picture within <see cref="MaxBytes"/> with no chosen part is kept
/// untouched.
/// </remarks>
public static class MenuPhotoFit
{
    /// <summary>The most a stored menu item picture can be.</summary>
    public const int MaxBytes = 200 * 1024;

    /// <summary>The longest side a fitted picture starts from.</summary>
    private const int LongSide = 1200;

    private const int SmallestSide = 200;

    /// <summary>
    /// The picture as it is stored, or null when it cannot be read or cannot
    /// be brought under <see cref="MaxBytes"/>. The chosen part is honoured:
    /// only that part is kept and recompressed.
    /// </summary>
    public static MenuPhoto? Fit(byte[] bytes, string fileName, PhotoPart? part = null)
    {
        // With no part and already within the limit, the bytes are stored as given, without
        // decoding.
        if (part is null && bytes.Length <= MaxBytes)
            return new MenuPhoto(bytes, fileName);
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec is null)
            return null;
        using var stored = SKBitmap.Decode(codec);
        if (stored is null)
            return null;
        // The codec reports the stored layout; a camera turns a picture with
        // a tag rather than by storing it turned, so a sideways origin swaps
        // the sides.
        var origin = codec.EncodedOrigin;
        var sideways = Sideways(origin);
        var width = sideways ? stored.Height : stored.Width;
        var height = sideways ? stored.Width : stored.Height;
        var chosen = part ?? new PhotoPart(0, 0, width, height);
        // A part covering the whole picture within the limit also keeps the original bytes,
        // including any orientation tag they carry.
        var whole = bytes.Length <= MaxBytes && MenuPhotoCrop.IsWhole(chosen, width, height);
        if (whole)
            return new MenuPhoto(bytes, fileName);

        // The name keeps the original's base but is always .jpg, matching
        // the bytes.
        var name = Path.ChangeExtension(fileName, ".jpg");
        var longest = Math.Max(chosen.Width, chosen.Height);
        // Starts at the part's own long side or LongSide, whichever is less, so a small part is
        // never enlarged. A 3000 × 2000 part starts at 1200, giving 1200 × 800.
        var side = Math.Min(LongSide, (int)Math.Round(longest));
        for (; ; )
        {
            var shrink = side / longest;
            var outWidth = Math.Max(1, (int)Math.Round(chosen.Width * shrink));
            var outHeight = Math.Max(1, (int)Math.Round(chosen.Height * shrink));
            // Where the whole original lands once this part is scaled to the
            // output: out = (source − part.origin) × out/part.
            var at = SKRect.Create(
                (float)(-chosen.X * outWidth / chosen.Width),
                (float)(-chosen.Y * outHeight / chosen.Height),
                (float)(width * outWidth / chosen.Width),
                (float)(height * outHeight / chosen.Height));
            using var output = UprightAt(stored, origin, sideways, outWidth, outHeight, at, SKColors.White);
            // Qualities run highest first, so the best quality that fits is kept before the size
            // is reduced.
            foreach (var quality in Qualities)
            {
                using var encoded = output.Encode(SKEncodedImageFormat.Jpeg, quality);
                if (encoded is not null && encoded.Size <= MaxBytes)
                    return new MenuPhoto(encoded.ToArray(), name);
            }
            // Each round is a fifth smaller and this check comes after trying, so the last size
            // tried can be under SmallestSide. From 1200 the sizes run 960, 768, 614, 491, 393,
            // 314, 251, 201 and 161, then null.
            if (side <= SmallestSide)
                // Even the smallest size does not fit under the limit.
                return null;
            side = (int)Math.Round(side * 0.8);
        }
    }

    /// <summary>
    /// Whether the origin turns the stored picture a quarter turn, so that
    /// its width and height swap.
    /// </summary>
    internal static bool Sideways(SKEncodedOrigin origin) => origin is
        SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
        or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;

    /// <summary>
    /// <paramref name="stored"/> turned to how it is meant to be seen, drawn
    /// to fill <paramref name="width"/> × <paramref name="height"/>.
    /// </summary>
    internal static SKBitmap Upright(
        SKBitmap stored, SKEncodedOrigin origin, bool sideways,
        int width, int height, SKColor background)
        => UprightAt(stored, origin, sideways, width, height,
            SKRect.Create(width, height), background);

    /// <summary>
    /// Turned as <see cref="Upright"/>, then drawn into <paramref name="at"/>
    /// on a canvas of <paramref name="width"/> × <paramref name="height"/>.
    /// </summary>
    private static SKBitmap UprightAt(
        SKBitmap stored, SKEncodedOrigin origin, bool sideways,
        int width, int height, SKRect at, SKColor background)
    {
        var inWidth = stored.Width;
        var inHeight = stored.Height;
        // These scale stored pixels to the size of at. When sideways, the output width is drawn
        // from the stored height and the other way round.
        var scaleX = at.Width / (sideways ? inHeight : inWidth);
        var scaleY = at.Height / (sideways ? inWidth : inHeight);
        // Sideways, each output axis is scaled by the stored axis it is
        // drawn from rather than the one it sits on.
        var turn = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-scaleX, 0, scaleX * inWidth,
                0, scaleY, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-scaleX, 0, scaleX * inWidth,
                0, -scaleY, scaleY * inHeight, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(scaleX, 0, 0,
                0, -scaleY, scaleY * inHeight, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, scaleX, 0,
                scaleY, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -scaleX, scaleX * inHeight,
                scaleY, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -scaleX, scaleX * inHeight,
                -scaleY, 0, scaleY * inWidth, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, scaleX, 0,
                -scaleY, 0, scaleY * inWidth, 0, 0, 1),
            _ => SKMatrix.CreateScale(scaleX, scaleY),
        };
        // The offset is applied after the turn, so at is in output pixels and may lie partly off
        // the canvas, which is what crops.
        turn = turn.PostConcat(SKMatrix.CreateTranslation(at.Left, at.Top));
        var output = new SKBitmap(width, height, isOpaque: false);
        using var canvas = new SKCanvas(output);
        // Anything at leaves uncovered, and any transparency in the picture, shows this colour,
        // since JPEG keeps no alpha.
        canvas.Clear(background);
        canvas.SetMatrix(turn);
        // High filtering, since drawing scales the picture to the output size.
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High };
        canvas.DrawBitmap(stored, 0, 0, paint);
        return output;
    }

    private static readonly int[] Qualities = { 85, 75, 65 };
}
