using System;
using Avalonia.Controls;
using Avalonia.Media;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava;

/// <summary>
/// The one place the manual-download page link is rendered.
/// </summary>
public static class DownloadLink
{
    /// <summary>
    /// Used when the caller passes no foreground.
    /// </summary>
    private static readonly IBrush LinkBrush = new SolidColorBrush(Color.Parse("#60A5FA"));

    /// <param name="fontSize">the surrounding text's size, so the link belongs to it</param>
    public static HyperlinkButton Create(double fontSize, IBrush? foreground = null)
    {
        var link = new HyperlinkButton
        {
            Padding    = new Avalonia.Thickness(0),
            Margin     = new Avalonia.Thickness(0, 2, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
        Point(link, fontSize, foreground ?? LinkBrush);
        return link;
    }

    /// <summary>
    /// Points an existing link at the download page with the given size and colour.
    /// </summary>
    public static void Point(HyperlinkButton link, double fontSize, IBrush foreground)
    {
        // Can be called again on the same link, because each call replaces the content and the
        // target.
        var url = AppUpdates.DownloadPage;
        link.Content = new TextBlock
        {
            Text           = Display(url),
            FontSize       = fontSize,
            Foreground     = foreground,
            TextDecorations = Avalonia.Media.TextDecorations.Underline,
            TextWrapping   = Avalonia.Media.TextWrapping.Wrap,
        };
        // A value that does not parse as an absolute URI still shows its text, but the link gets
        // no destination.
        link.NavigateUri = Uri.TryCreate(url, UriKind.Absolute, out var dest) ? dest : null;
    }

    // The scheme is dropped from the displayed text.
    private static readonly string[] Schemes = { "https://", "http://" };

    public static string Display(string url)
    {
        foreach (var scheme in Schemes)
            if (url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                return url[scheme.Length..];
        return url;
    }
}
