using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ManagerDesktop.Services;

/// <summary>
/// Where this computer's order history lives, and how it gets there — in the
/// background, with the app open, without losing a single row.
///
/// Why a small file rather than a setting in the database: the thing that
/// needs moving is the database. Hiding the pointer inside it would make it
/// unfindable at the exact moment it is needed to find it.
/// </summary>
public static class HistoryLocation
{
    /// <summary>
    /// Group 1 is the restaurant id as written, in digits only. The optional suffix allows the same
    /// characters FileName keeps, and names such as ".db.incoming" or ".replaced-…" never match.
    /// </summary>
    static readonly Regex FileNamePattern =
        new(@"^order_history_(\d+)(?:_[A-Za-z0-9_-]+)?\.db$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The name this restaurant's history is written under. Anything in the
    /// restaurant's address that is not a letter, digit, '_' or '-' is dropped.
    /// </summary>
    public static string FileName(long restaurantId, string restaurantUrl = "")
    {
        var id = restaurantId.ToString(CultureInfo.InvariantCulture);
        var slug = Regex.Replace(restaurantUrl ?? "", "[^A-Za-z0-9_-]", "");
        return slug.Length != 0 ? $"order_history_{id}_{slug}.db" : $"order_history_{id}.db";
    }

    /// <summary>
    /// Can a file belong to this restaurant? The restaurant's id is read out
    /// of the name and compared numerically — never by string prefix, which
    /// decided that "order_history_12.db" and "order_history_123_x.db" were
    /// the same restaurant.
    /// </summary>
    static bool IsFileOf(string fileName, long restaurantId)
    {
        var m = FileNamePattern.Match(fileName);
        // The digits must equal the id's invariant text exactly, so "order_history_012.db" is not
        // a file of restaurant 12.
        return m.Success && m.Groups[1].Value == restaurantId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The file that holds this restaurant's history, wherever it is — looked
    /// at by name so a move cannot strand it, and so Settings can report it
    /// before the database has been opened. The id in the name is checked by
    /// the regex, since a glob of "order_history_{id}*.db" alone also matches
    /// "order_history_{id}x.db" and anything else that shares the prefix.
    /// </summary>
    public static string? FindIn(string folder, long restaurantId)
    {
        if (!Directory.Exists(folder))
            return null;

        // The glob only narrows the listing and the regex decides. When several names qualify, for
        // example with and without an address suffix, the most recently written one wins.
        return Directory.EnumerateFiles(folder, $"order_history_{restaurantId}*.db")
            .Where(p => IsFileOf(Path.GetFileName(p), restaurantId))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Where this restaurant's file is or should be in a given folder. A file
    /// recorded under a name we would no longer write is still found, and
    /// renamed — a history left there would otherwise be abandoned.
    /// </summary>
    public static string PathIn(string folder, long restaurantId, string restaurantUrl = "")
    {
        var proper = Path.Combine(folder, FileName(restaurantId, restaurantUrl));
        if (File.Exists(proper)) return proper;

        // Only journal-free files may be renamed. The wrapper can have been
        // interrupted mid-transaction, and a renamed real history with a hot
        // journal is worse than the circumstance being handled is rare.
        var existing = FindIn(folder, restaurantId);
        if (existing is null) return proper;
        // With no address there is no better name to move to, so the file found is used under its
        // own name.
        if (string.IsNullOrEmpty(restaurantUrl)) return existing;
        // A "-journal" or "-wal" file beside it means a transaction may be unfinished, and
        // renaming the database would separate it from that file.
        if (File.Exists(existing + "-journal") || File.Exists(existing + "-wal")) return existing;

        try
        {
            // This fails rather than overwrites if the proper name appeared in the meantime.
            File.Move(existing, proper);
            return proper;
        }
        catch
        {
            // A rename can race two sibling windows. Use what is there rather
            // than creating a second empty file beside it.
            return existing;
        }
    }

    /// <summary>
    /// The recorded folder is used only while it still exists; otherwise the default folder is
    /// used.
    /// </summary>
    public static string Current(long restaurantId) =>
        ChosenFolder(restaurantId) ?? DefaultFolder();

    public static string DefaultFolder() => AppPaths.HistoryFolder();

    /// <summary>
    /// Opens this restaurant's history in the folder currently chosen for it.
    /// </summary>
    public static void Open(long restaurantId, string restaurantUrl)
    {
        // Zero and negative ids are refused before any folder is created.
        if (restaurantId <= 0)
            throw new ArgumentOutOfRangeException(nameof(restaurantId));

        var folder = Current(restaurantId);
        Directory.CreateDirectory(folder);

        LocalDbService.Initialize(folder, restaurantId, restaurantUrl);
    }

    static string? ChosenFolder(long restaurantId)
    {
        try
        {
            var pointer = PointerPath(restaurantId);
            if (!File.Exists(pointer)) return null;

            var p = JsonSerializer.Deserialize<Pointer>(File.ReadAllText(pointer));
            // A blank or vanished folder, unreadable JSON or any other failure all fall back to
            // the default folder.
            return !string.IsNullOrWhiteSpace(p?.folder) && Directory.Exists(p.folder) ? p.folder : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Services that keep folders in step across machines. A live database
    /// copied by one of these is the classic way to corrupt it, so the choice
    /// is kept off them rather than warned about after the fact.
    /// </summary>
    static readonly string[] CloudMarkers =
    {
        "onedrive", "dropbox", "google drive", "googledrive", "icloud drive", "icloud~",
        "box sync", "pcloud", "mega", "sync.com", "yandexdisk"
    };

    public static bool IsCloudSynced(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;

        // Each path segment is compared on its own, so "C:\Users\x\OneDrive - Work\Data" matches
        // on "onedrive - work", while "Megafolder" does not match "mega".
        foreach (var raw in folder.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = raw.Trim().ToLowerInvariant();
            if (CloudMarkers.Any(m => name == m || name.StartsWith(m + " - ", StringComparison.Ordinal)
                                      // iCloud's own container names carry it.
                                      || name.StartsWith("icloud~", StringComparison.Ordinal)))
                return true;
        }
        return false;
    }

    public enum Plan
    {
        /// <summary>This machine's history moves with nothing to decide.</summary>
        Move,
        /// <summary>A copy of it is already in that folder — do not overwrite it blind.</summary>
        FolderHasHistory,
        /// <summary>That folder syncs by copying whole files.</summary>
        CloudSynced
    }

    /// <summary>
    /// The cloud check comes first, so a synced folder reports CloudSynced even if it already holds
    /// a history. Only the restaurant currently open is looked for.
    /// </summary>
    public static Plan Inspect(string folder) =>
        IsCloudSynced(folder) ? Plan.CloudSynced
        : FindIn(folder, LocalDbService.RestaurantId) is not null ? Plan.FolderHasHistory
        : Plan.Move;

    public enum Choice
    {
        /// <summary>Bring THIS machine's history along and use it there.</summary>
        MoveHistory,
        /// <summary>Use the copy already in that folder; leave this machine's behind.</summary>
        UseExisting
    }

    /// <summary>
    /// Moves THIS restaurant's database into <paramref name="folder"/>.
    /// Copies, proves, and only then points at it. The file it came from is
    /// kept until the copy verifies — a move that dies halfway costs nothing.
    /// </summary>
    /// <returns>The folder now in use.</returns>
    public static string Set(string folder, Choice choice = Choice.MoveHistory)
    {
        if (string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("Choose a folder for the order history.");

        if (IsCloudSynced(folder))
            throw new InvalidOperationException(
                "That folder is kept in sync with cloud storage, which can corrupt a live " +
                "database. Choose a folder on this computer — you can still save a backup " +
                "copy into the synced one.");

        var id = LocalDbService.RestaurantId;
        if (id <= 0)
            throw new InvalidOperationException("No restaurant's order history is open.");

        Directory.CreateDirectory(folder);

        var url = LocalDbService.RestaurantUrl;
        var from = LocalDbService.DatabasePath;              // where this process has it now
        var existing = FindIn(folder, id);
        var target = Path.Combine(folder, FileName(id, url));   // where it will end up by name

        // Already where it is — nothing to do.
        if (existing is not null &&
            string.Equals(Path.GetFullPath(existing), Path.GetFullPath(from), StringComparison.OrdinalIgnoreCase))
            return folder;

        // Everything else is repointable, and is kept rather than deleted.
        LocalDbService.CloseConnections();

        if (choice == Choice.UseExisting)
        {
            // What is there may have been copied while live, so it is checked
            // before it is used.
            if (existing is null)
                throw new InvalidOperationException("There is no order history in that folder.");
            if (!Verify(existing))
                throw new InvalidOperationException("The order history in that folder could not be opened.");
            // Take it as it is. Nothing is written into it to mark it as used.
        }
        else if (File.Exists(from))
        {
            // The copy is written under a name FindIn never matches, so a half-finished copy is
            // never picked up as the history.
            var incoming = target + ".incoming";
            File.Copy(from, incoming, overwrite: true);
            if (!Verify(incoming))
            {
                TryDelete(incoming);
                throw new InvalidOperationException("The copy could not be verified, so nothing was moved. The history is still where it was.");
            }
            if (existing is not null)
                // Kept under a name nothing finds — findable, but impossible to mistake
                // for the history in use.
                File.Move(existing, existing + ".replaced-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), overwrite: true);
            // This rename happens only after the copy verified and any earlier file was set aside.
            File.Move(incoming, target, overwrite: true);
        }

        // The pointer is written only once a usable file is in the folder. Nothing before this
        // point changes which folder Current returns.
        SavePointer(id, folder);

        // Remove the original only once the file in the new folder verifies.
        // Otherwise a failed move could destroy the only good copy.
        if (choice == Choice.MoveHistory && File.Exists(from) && Verify(target))
            TryDelete(from);

        LocalDbService.Initialize(folder, id, url);
        return folder;
    }

    /// <summary>
    /// A second copy of the history somewhere else. VACUUM INTO is the
    /// engine's own consistent snapshot. Returns the file written.
    /// </summary>
    public static string Snapshot(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("Choose a folder for the backup copy.");

        Directory.CreateDirectory(folder);

        // For id 42 with no address this gives "order-history-42-yyyy-MM-dd-HHmm.db" in local
        // time. Two snapshots in the same minute share that name.
        var name = Path.GetFileNameWithoutExtension(FileName(LocalDbService.RestaurantId, LocalDbService.RestaurantUrl))
                       .Replace("order_history_", "order-history-")
                   + "-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm", CultureInfo.InvariantCulture) + ".db";
        var target = Path.Combine(folder, name);
        // VACUUM INTO refuses a target that already holds data, so an earlier snapshot with this
        // name is removed first.
        TryDelete(target);

        using var conn = new SqliteConnection($"Data Source={LocalDbService.DatabasePath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "VACUUM INTO $target";
        // The path is bound as a parameter, so quotes in folder names need no escaping.
        cmd.Parameters.AddWithValue("$target", target);
        cmd.ExecuteNonQuery();

        return target;
    }

    /// <summary>Opens the file read-only and reads the catalog — not file existence.</summary>
    public static bool Verify(string path)
    {
        try
        {
            using var conn = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // quick_check returns the single row "ok" when it finds nothing; otherwise its first
            // row is an error description.
            cmd.CommandText = "PRAGMA quick_check";
            if (!string.Equals(cmd.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase))
                return false;

            using var has = conn.CreateCommand();
            has.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('orders','order_items')";
            // Both tables must exist. A valid but unrelated database fails here.
            return Convert.ToInt64(has.ExecuteScalar() ?? 0L) == 2;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Leave no pooled connection holding the file open.
            SqliteConnection.ClearAllPools();
        }
    }

    public static long SizeBytes()
    {
        try
        {
            var f = new FileInfo(LocalDbService.DatabasePath);
            // A missing file reports 0 instead of throwing.
            return f.Exists ? f.Length : 0L;
        }
        catch
        {
            return 0L;
        }
    }

    public static string SizeDisplay()
    {
        var b = SizeBytes();
        string[] units = { "bytes", "KB", "MB", "GB" };
        double v = b;
        var u = 0;
        // For example, 1536 bytes shows as "1.5 KB" and 500 as "500 bytes". Sizes stop at GB, so
        // 2048 GB shows as "2048 GB".
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return u == 0 ? $"{b} {units[0]}" : $"{v:0.#} {units[u]}";
    }

    private static string PointerPath(long restaurantId) =>
        Path.Combine(AppPaths.DataFolder(), $"history_location_{restaurantId}.json");

    private static void SavePointer(long restaurantId, string folder)
    {
        var path = PointerPath(restaurantId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Only "folder" is read back; "moved_at" is recorded in UTC.
        File.WriteAllText(path, JsonSerializer.Serialize(new Pointer
        {
            folder = folder,
            moved_at = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        }));
    }

    internal static void ForgetPointerForTests(long restaurantId) => TryDelete(PointerPath(restaurantId));

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* already gone is the point */ }
    }

    /// <summary>Folders worth offering.</summary>
    public static IEnumerable<string> SuggestedFolders()
    {
        yield return AppPaths.HistoryFolder();
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Documents is offered only when the system reports a path for it.
        if (!string.IsNullOrEmpty(docs)) yield return docs;
    }

    /// <summary>
    /// The one thing stored outside the database — stored rather than
    /// derived, because deriving it would contradict the choice the user made.
    /// </summary>
    private sealed class Pointer
    {
        public string folder { get; set; } = "";
        public string moved_at { get; set; } = "";
    }
}
