using System;
using System.IO;

namespace ManagerDesktop.Services;

/// <summary>
/// This installation's device id: made once and kept in the data folder, so the server sees the
/// same device across restarts and sign-ins.
/// </summary>
public static class InstallId
{
    private const string FileName = "install_id";

    /// <summary>Read on first use, after the program has set AppPaths.FolderName.</summary>
    private static readonly Lazy<string> Loaded = new(Load);

    public static string Current => Loaded.Value;

    private static string Load()
    {
        var path = Path.Combine(AppPaths.DataFolder(), FileName);
        if (File.Exists(path))
        {
            var saved = File.ReadAllText(path).Trim();
            if (saved.Length > 0) return saved;
        }
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, id);
        return id;
    }
}
