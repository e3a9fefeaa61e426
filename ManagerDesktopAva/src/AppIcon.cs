using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Styling;

namespace ManagerDesktop.Ava
{
    public static class AppIcon
    {
        // Window.Icon overrides the host's class default, so the .ico has to be set again or the Avalonia apps fly Avalonia's own icon.
        public static void UseOnWindows(string icoUri)
        {
            // On other platforms the icon is left to the host.
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            try
            {
                using var stream = AssetLoader.Open(new Uri(icoUri));
                var icon = new WindowIcon(stream);
                // One style for every Window, added at application level, so windows opened later
                // get the icon as well.
                var style = new Style(x => x.Is<Window>());
                style.Setters.Add(new Setter(Window.IconProperty, icon));
                Application.Current.Styles.Add(style);
            }
            catch
            {
                // A missing icon is not worth keeping the app off the desktop.
            }
        }
    }
}
