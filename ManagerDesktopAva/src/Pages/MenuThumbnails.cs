using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace ManagerDesktop.Ava.Pages;

/// <summary>
/// Miniature pictures of menu entries, kept per picture URL once fetched or drawn.
/// </summary>
public static class MenuThumbnails
{
    /// <summary>
    /// Thumbnail edge in pixels; thumbnails are square.
    /// </summary>
    /// <remarks>
    /// The square crop is from the centre, so the edges chopped off a non-square
    /// picture are spread evenly either side.
    /// </remarks>
    public const int Side = 108;

    /// <summary>
    /// Thumbnails fetched at once.
    /// </summary>
    private static readonly SemaphoreSlim Downloads = new(4);
    private static readonly object Lock = new();
    private static readonly Dictionary<string, Kept> _kept = new();
    private static readonly Dictionary<string, TaskCompletionSource<Bitmap?>> _asking = new();

    /// <summary>
    /// A kept thumbnail, with the last-modified stamp the backend gave with it (the way
    /// thumbnails are checked to still be current).
    /// </summary>
    private sealed record Kept(Bitmap Thumbnail, DateTimeOffset? LastModified);

    /// <summary>
    /// The kept thumbnail for a picture, if there is one.
    /// </summary>
    public static Bitmap? Known(string url)
    {
        lock (Lock)
        {
            return _kept.TryGetValue(url, out var kept) ? kept.Thumbnail : null;
        }
    }

    /// <summary>
    /// The thumbnail for a picture, re-asking the backend with the last modified stamp it
    /// gave with the kept one. Concurrent callers share one ask per URL.
    /// </summary>
    public static Task<Bitmap?> Fetch(string url)
    {
        lock (Lock)
        {
            if (_asking.TryGetValue(url, out var pending))
            {
                return pending.Task;
            }
            // Callers' continuations run on their own, not inline inside Ask's finally.
            var ask = new TaskCompletionSource<Bitmap?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _asking[url] = ask;
            Task.Run(() => Ask(url, ask));
            return ask.Task;
        }
    }

    /// <summary>
    /// One ask per URL at a time, and all respond with the first available result.
    /// </summary>
    /// <remarks>
    /// New bytes replace the kept thumbnail, 404 or 410 (the picture was deleted)
    /// drops it, any other reply keeps it. A superseded ask leaves the kept thumbnail alone.
    /// </remarks>
    private static async Task Ask(string url, TaskCompletionSource<Bitmap?> ask)
    {
        Kept? held = null;
        Bitmap? thumbnail = null;
        // Waited before the try so Release only follows a successful wait.
        await Downloads.WaitAsync();
        try
        {
            lock (Lock)
            {
                _kept.TryGetValue(url, out held);
            }
            // Set before the request so a failure still answers with the held thumbnail.
            thumbnail = held?.Thumbnail;
            var (status, bytes, lastModified) = await ManagerDesktop.Services.ApiService
                .FetchImageIfModified(url, held?.LastModified);
            var kept = held;
            if (bytes != null)
            {
                kept = new Kept(Make(bytes), lastModified);
            }
            else if (status is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                kept = null;
            }
            thumbnail = kept?.Thumbnail;
            lock (Lock)
            {
                // Only the ask still registered for the URL may write. A Put during the fetch
                // removes the entry, so its thumbnail is not overwritten.
                if (_asking.TryGetValue(url, out var current) && current == ask)
                {
                    if (kept == null)
                    {
                        _kept.Remove(url);
                    }
                    else
                    {
                        _kept[url] = kept;
                    }
                }
            }
        }
        catch
        {
            // A thumbnail is a nicety, which is skipped on any failure.
        }
        finally
        {
            Downloads.Release();
            lock (Lock)
            {
                // A Put followed by a new Fetch can register another ask for the URL, which must
                // stay.
                if (_asking.TryGetValue(url, out var current) && current == ask)
                {
                    _asking.Remove(url);
                }
            }
            // The result is set only after the entry is removed, so a Fetch after this point
            // starts a fresh ask instead of reusing a finished one.
            ask.TrySetResult(thumbnail);
        }
    }

    /// <summary>
    /// Keep the thumbnail for a picture this process just made.
    /// </summary>
    /// <remarks>
    /// The last modified stamp stays unknown, so the next check fetches the backend's
    /// thumbnail.
    /// </remarks>
    public static void Put(string url, Bitmap thumbnail)
    {
        lock (Lock)
        {
            _kept[url] = new Kept(thumbnail, null);
            _asking.Remove(url); // a thumbnail being picked up then makes no difference
        }
    }

    /// <summary>
    /// Drop the kept thumbnails of pictures not among these URLs.
    /// </summary>
    public static void KeepOnly(IEnumerable<string> urls)
    {
        // Built outside the lock; an empty list drops every kept thumbnail.
        var keep = urls.ToHashSet();
        lock (Lock)
        {
            // Copied first because removing entries while enumerating Keys throws.
            foreach (var url in _kept.Keys.Where(u => !keep.Contains(u)).ToList())
            {
                _kept.Remove(url);
            }
        }
    }

    /// <summary>
    /// The thumbnail a photo is drawn to be shown as. Null when the photo can't be drawn.
    /// </summary>
    public static Bitmap? Make(byte[] photo)
    {
        var bytes = Draw(photo);
        if (bytes == null)
        {
            return null;
        }
        try
        {
            using var stream = new MemoryStream(bytes);
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A photo drawn down to a <see cref="Side"/> pixel square PNG: upright from the way
    /// the photo lies, the shorter edge at Side and the other at the same ratio (never
    /// under Side) with the spare edges cut off equally either side, on a see-through
    /// square. Null when the photo can't be understood.
    /// </summary>
    public static byte[]? Draw(byte[] photo)
    {
        try
        {
            using var data = SKData.CreateCopy(photo);
            using var codec = SKCodec.Create(data);
            if (codec == null)
            {
                return null;
            }
            var scaled = codec.Info.Size;
            // The smallest eighth scale whose shorter edge still reaches Side is decoded, else
            // full size. At 600x400, 1/8 gives 75x50 and 2/8 gives 150x100, so 3/8 gives 225x150.
            for (var eighth = 1; eighth < 8; eighth++)
            {
                var size = codec.GetScaledDimensions(eighth / 8f);
                if (Math.Min(size.Width, size.Height) >= Side)
                {
                    scaled = size;
                    break;
                }
            }
            using var full = SKBitmap.Decode(codec, new SKImageInfo(scaled.Width, scaled.Height,
                SKImageInfo.PlatformColorType, SKAlphaType.Premul));
            if (full == null)
            {
                return null;
            }
            var origin = codec.EncodedOrigin;
            var sideways = MenuPhotoFit.Sideways(origin);
            var shown = sideways ? full.Height : full.Width;
            var standing = sideways ? full.Width : full.Height;
            // With 500x375 shown upright: factor 108/375 = 0.288, width 144, height 108.
            var factor = (double)Side / Math.Min(shown, standing);
            // Math.Max stops rounding from leaving a gap under Side.
            var width = Math.Max(Side, (int)Math.Round(shown * factor));
            var height = Math.Max(Side, (int)Math.Round(standing * factor));
            using var upright = MenuPhotoFit.Upright(full, origin, sideways, width, height, SKColors.Transparent);
            using var square = new SKBitmap(Side, Side, false);
            using (var canvas = new SKCanvas(square))
            {
                // Parts the picture doesn't cover stay see-through.
                canvas.Clear(SKColors.Transparent);
                // Integer division centres the picture. Offsets are zero or negative because both
                // sizes are at least Side; a 144 wide picture is drawn at x = -18, cutting 18
                // pixels each side.
                canvas.DrawBitmap(upright, (Side - width) / 2, (Side - height) / 2);
            }
            using var encoded = square.Encode(SKEncodedImageFormat.Png, 100);
            return encoded?.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
