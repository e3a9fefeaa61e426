using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ManagerDesktop.Services;

/// <summary>
/// Column widths the user dragged, per grid and column header, kept in column_widths.json in the
/// data folder. They are a convenience: an unreadable file means default widths, and a failed
/// write is forgotten rather than shown.
/// </summary>
public static class ColumnWidths
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppPaths.DataFolder(), "column_widths.json");

    public static IReadOnlyDictionary<string, double> For(string table)
    {
        lock (Gate)
            return Load().TryGetValue(table, out var widths) ? widths : new Dictionary<string, double>();
    }

    /// <summary>Merged into what is saved for the table, so columns not given keep their width.</summary>
    public static void Remember(string table, Dictionary<string, double> widths)
    {
        lock (Gate)
        {
            var all = Load();
            if (!all.TryGetValue(table, out var saved)) all[table] = saved = new Dictionary<string, double>();
            foreach (var (header, width) in widths) saved[header] = width;
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(all)); }
            catch (Exception) { }
        }
    }

    private static Dictionary<string, Dictionary<string, double>> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception)
        {
            return new();
        }
    }
}
