using Avalonia;
using Avalonia.Controls;
using System;
using System.Runtime.Versioning;

namespace PrintingDesktop
{
    /// <summary>
    /// The tray icon's menu on Windows, where the icon's own window shows it on a right-click.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class WinTrayMenu
    {
        /// <summary>Gives every tray icon of the app a menu of these items.</summary>
        public static void Attach((string Text, Action Run)[] items)
        {
            if (Application.Current is not { } app || TrayIcon.GetIcons(app) is not { } icons) return;

            foreach (var icon in icons)
            {
                NativeMenu menu = new();
                foreach (var (text, run) in items)
                {
                    var item = new NativeMenuItem(text);
                    item.Click += (_, _) => run();
                    menu.Add(item);
                }
                icon.Menu = menu;
            }
        }
    }
}
