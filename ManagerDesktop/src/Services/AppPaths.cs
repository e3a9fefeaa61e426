using System;
using System.IO;

namespace ManagerDesktop.Services;

/// <summary>Where this app keeps its files on this computer, per user.</summary>
public static class AppPaths
{
    /// <summary>
    /// The data folder's name; each program sets its own before anything reads a path, so the two
    /// programs never share settings or a pairing.
    /// </summary>
    public static string FolderName { get; set; } = "obvalor_manager";

    /// <summary>
    /// The per-user local application data folder plus <see cref="FolderName"/>, created when
    /// missing (both: without Create a missing base folder reads as "" and the path turns relative).
    /// Read each time rather than cached, so a FolderName set later still counts.
    /// </summary>
    public static string DataFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), FolderName);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The default folder for the order-history database; HistoryLocation creates it when it opens
    /// a history there.
    /// </summary>
    public static string HistoryFolder() => Path.Combine(DataFolder(), "history");
}
