using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ManagerDesktop.Services;

/// <summary>
/// A printer the brand has configured in Manager.
/// </summary>
/// <remarks>
/// <see cref="Mac"/> is stored already normalised (see <see cref="MacResolver.Normalise"/>) so
/// equal printers compare equal however the value was typed. Empty when the printer has
/// no MAC on record – it can still be sent to by address, it just cannot be found again after
/// its address changes.
/// </remarks>
public sealed record OrderPrinter(string Id, string Name, string Address, string Mac, int PaperColumns, string MediaType, int Copies)
{
    public bool HasAddress => Address.Length > 0;

    /// <summary>Whether the printer can be found again after its address changes.</summary>
    public bool CanBeReFound => Mac.Length > 0;

    /// <summary>
    /// A column count that NormaliseColumns would change becomes 48, not the normalised value. Any
    /// media type other than exactly "text/plain" becomes octet-stream, and copies below 1 become
    /// 1.
    /// </summary>
    public static OrderPrinter Create(string id, string name, string address, string mac, int paperColumns, string mediaType, int copies) => new(
        Id: id ?? "",
        Name: name ?? "",
        Address: (address ?? "").Trim(),
        Mac: MacResolver.Normalise(mac ?? ""),
        PaperColumns: TicketRenderer.NormaliseColumns(paperColumns) == paperColumns ? paperColumns : TicketRenderer.Columns80mm,
        MediaType: mediaType == TicketRenderer.MediaPlain ? TicketRenderer.MediaPlain : TicketRenderer.MediaEscPos,
        Copies: copies < 1 ? 1 : copies);
}

/// <summary>
/// The brand's printers, as last pulled from the server. A lane names one by <see cref="OrderPrinter.Id"/>.
/// </summary>
/// <remarks>
/// Nothing here reaches the server or the network - this is a plain read of the last list the
/// pull handed it, replaced wholesale by the next one.
/// </remarks>
public static class OrderPrinters
{
    private static readonly object _lock = new();
    private static IReadOnlyList<OrderPrinter> _all = System.Array.Empty<OrderPrinter>();

    public static IReadOnlyList<OrderPrinter> All { get { lock (_lock) return _all; } }

    /// <summary>
    /// Raised when the list actually changes.
    /// </summary>
    public static event System.Action? Changed;

    public static OrderPrinter? ById(string id) => All.FirstOrDefault(p => p.Id == id);

    public static void Replace(IEnumerable<OrderPrinter> printers)
    {
        // Rows with no Id are dropped, since lanes look printers up by Id. The list is built
        // before the lock is taken.
        var next = printers.Where(p => p.Id.Length > 0).ToList();
        lock (_lock)
        {
            // Records compare by value, so an identical pull raises nothing, while the same
            // printers in another order still count as a change.
            if (_all.SequenceEqual(next)) return;
            _all = next;
        }
        // Raised outside the lock, on the thread that called Replace.
        Changed?.Invoke();
    }

    public static List<OrderPrinter> Parse(JsonElement array)
    {
        var list = new List<OrderPrinter>();
        if (array.ValueKind != JsonValueKind.Array) return list;
        foreach (var row in array.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) continue;
            list.Add(OrderPrinter.Create(
                Str(row, "id"), Str(row, "name"), Str(row, "address"), Str(row, "mac"),
                Int(row, "paper_columns", TicketRenderer.Columns80mm), Str(row, "media_type"), Int(row, "copies", 1)));
        }
        return list;
    }

    /// <summary>
    /// Missing, null or non-string values become "", so "id": 7 yields an empty Id that Replace
    /// drops.
    /// </summary>
    private static string Str(JsonElement row, string key) =>
        row.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// 48.5, "48" or a number beyond int range all give the fallback.
    /// </summary>
    private static int Int(JsonElement row, string key, int fallback) =>
        row.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : fallback;

    internal static void ResetForTests()
    {
        lock (_lock) _all = System.Array.Empty<OrderPrinter>();
    }
}
