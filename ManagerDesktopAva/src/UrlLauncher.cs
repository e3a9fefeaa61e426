using System;
using Avalonia.Controls;

namespace ManagerDesktop.Ava
{
    /// <summary>
    /// Opens a URL in the system browser. Fails silently since it is pure glue
    /// around the platform launcher, and a link that cannot open is not worth an
    /// alert mid-day.
    /// </summary>
    public static class UrlLauncher
    {
        public static async void Open(Control from, string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                var top = TopLevel.GetTopLevel(from);
                // A control not yet in a window has no top level, so there is no launcher to use.
                if (top is null) return;
                // A malformed or relative URL makes the Uri constructor throw, which the catch
                // below swallows.
                await top.Launcher.LaunchUriAsync(new Uri(url));
            }
            catch
            {
                // No launcher available; nothing useful to tell the user.
            }
        }
    }
}
