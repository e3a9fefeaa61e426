using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ManagerDesktop.Services;

/// <summary>
/// Starting with the user's session, so a paired printing computer prints again after a restart
/// with nobody there. Windows keeps a Run entry under the current user; Linux desktops read a
/// freedesktop autostart entry.
/// </summary>
public static class Autostart
{
    /// <summary>What the startup entry passes, so a login start can be told from a user's.</summary>
    private const string Argument = "--autostart";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool Supported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    /// <summary>The entry's name: the data folder's name, which already tells the two programs apart.</summary>
    private static string EntryName => AppPaths.FolderName;

    private static string Command => $"\"{Environment.ProcessPath}\" {Argument}";

    /// <summary>$XDG_CONFIG_HOME/autostart, or ~/.config/autostart when that is unset.</summary>
    private static string DesktopFile()
    {
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrEmpty(config))
            config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return Path.Combine(config, "autostart", EntryName + ".desktop");
    }

    public static void Enable()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            key.SetValue(EntryName, Command);
        }
        else if (OperatingSystem.IsLinux())
        {
            var file = DesktopFile();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file,
                "[Desktop Entry]\n" +
                "Type=Application\n" +
                $"Name={AppUpdates.AppName}\n" +
                $"Exec={Command}\n" +
                "X-GNOME-Autostart-enabled=true\n");
        }
    }

    /// <summary>Also runs from the uninstall hook, so a missing entry is no error.</summary>
    public static void Disable()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            key?.DeleteValue(EntryName, throwOnMissingValue: false);
        }
        else if (OperatingSystem.IsLinux() && File.Exists(DesktopFile()))
        {
            File.Delete(DesktopFile());
        }
    }

    public static bool IsStartupLaunch(string[]? args) => args?.Contains(Argument) == true;

    /// <summary>
    /// A Store copy starts at login through its package's startup task, which passes --autostart as
    /// the restart after a Store update does, whether or not this computer was ever paired. Only a
    /// paired one has anything to do then, so an unpaired one quits quietly. The pairing is read
    /// only for such a start.
    /// </summary>
    public static bool IsIdleStoreStart(string[] args, Func<bool> isPaired) =>
        MicrosoftStore.IsStoreCopy && IsStartupLaunch(args) && !isPaired();
}
