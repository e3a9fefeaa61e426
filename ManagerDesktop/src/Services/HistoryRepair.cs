using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

/// <summary>
/// The background step that keeps this computer's order history whole.
///
/// The step is DATA. The program does not change: nothing is downloaded, nothing
/// is replaced. It asks the server which days it holds, compares against this
/// computer, and fetches only what differs. A number either matches or it does
/// not; there is no judgement to get wrong, and no path where a human chooses.
/// </summary>
public static class HistoryRepair
{
    /// <summary>
    /// Twelve hours is also the wait when a 429 carries no Retry-After.
    /// </summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(12);

    /// <summary>How many days back, counting today, the repair compares.</summary>
    public const int WindowDays = 90;

    /// <summary>
    /// Asks the server whether a repair is due, runs it, and reports it done.
    /// Returns when the next attempt should be made.
    /// </summary>
    public static async Task<DateTime> RunIfDue(long restaurantId)
    {
        // Only a 429 is caught here. Any other failure propagates and nothing is reported done.
        try { await ApiService.HistorySyncDue().ConfigureAwait(false); }
        catch (ApiException x) when (x.StatusCode == 429)
        {
            // The server said "not now". Respect that wait; it is not an app error.
            return DateTime.UtcNow + (x.RetryAfter ?? Every);
        }

        await Run(restaurantId).ConfigureAwait(false);
        // Done is reported only after every day's repair finished without throwing.
        await ApiService.HistorySyncDone().ConfigureAwait(false);
        return DateTime.UtcNow + Every;
    }

    internal sealed class Result
    {
        public bool AlreadyInStep { get; init; }
        public int DaysRepaired { get; init; }
        public int OrdersFetched { get; init; }
        public int ServedFetched { get; init; }
    }

    internal static async Task<Result> Run(long restaurantId)
    {
        // The repair writes into the database of the restaurant it was started
        // for. If another restaurant's history is open now, writing across
        // would corrupt it.
        if (restaurantId != LocalDbService.RestaurantId)
            throw new InvalidOperationException("That restaurant's order history is not the one open.");

        // A missing reply is treated as no days, which leaves nothing to repair.
        var server = (await ApiService.GetOrderDaySummary().ConfigureAwait(false))?.days ?? new();

        // Days are compared in UTC, from the start of the window to today.
        var fromUtc = DateTime.UtcNow.Date.AddDays(-(WindowDays - 1));
        var local = LocalDbService.DayChecksums(restaurantId, fromUtc);

        // Only days the server lists are compared. A day held only on this computer is left as it
        // is.
        var differ = server
            .Where(d => !local.TryGetValue(d.day, out var l) || l.Count != d.orders || l.Checksum != d.checksum)
            .Select(d => d.day).ToList();
        var servedDiffer = await ServedDaysThatDiffer(restaurantId, fromUtc).ConfigureAwait(false);

        if (differ.Count == 0 && servedDiffer.Count == 0)
            return new Result { AlreadyInStep = true };

        var fetched = 0;
        foreach (var day in differ)
            fetched += await RepairDay(restaurantId, day).ConfigureAwait(false);

        var servedFetched = 0;
        foreach (var day in servedDiffer)
            servedFetched += await RepairServedDay(restaurantId, day).ConfigureAwait(false);

        return new Result
        {
            DaysRepaired = differ.Count,
            OrdersFetched = fetched,
            ServedFetched = servedFetched
        };
    }

    /// <summary>
    /// Re-merges by UPSERT rather than replacing the day.
    ///
    /// Any order in the day's manifest whose id is not here, or whose update
    /// time, total or status differ, is fetched in full.
    /// </summary>
    private static async Task<int> RepairDay(long restaurantId, string day)
    {
        var manifest = (await ApiService.GetOrderDayManifest(day).ConfigureAwait(false))?.orders ?? new List<ManifestOrder>();

        var local = LocalDbService.DayRows(restaurantId, day);
        var dubious = new List<string>();

        foreach (var m in manifest)
        {
            if (!local.TryGetValue(m.order_id, out var l))
            {
                dubious.Add(m.order_id);
                continue;
            }
            // The local row keeps its update time as UTC text; the manifest's
            // time is brought to the same form before the two are compared.
            var updated = m.updated_at.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Any one of the three differing is enough to fetch the whole order again.
            if (l.UpdatedAt != updated || l.Cents != m.total || l.Status != m.status)
                dubious.Add(m.order_id);
        }

        // Pull them in batches, knowing exactly what is wanted.
        var fetched = 0;
        foreach (var chunk in Batches(dubious, FetchBatch))
        {
            var rows = await ApiService.GetOrdersByIds(chunk).ConfigureAwait(false);
            // A null or empty reply adds nothing and is not an error.
            if (rows is { Count: > 0 })
            {
                LocalDbService.UpsertOrders(rows);
                fetched += rows.Count;
            }
        }

        return fetched;
    }

    /// <summary>
    /// Which served days the server has that this computer does not hold, or
    /// holds differently. The served summary is day+count+crc, exactly as the
    /// orders one is; the two checksums are of different data, so a day can
    /// differ on one side and match on the other, and either is enough.
    /// </summary>
    private static async Task<List<string>> ServedDaysThatDiffer(long restaurantId, DateTime fromUtc)
    {
        var server = (await ApiService.GetServedDaySummary().ConfigureAwait(false))?.days ?? new();
        var local = LocalDbService.ServedDayChecksums(restaurantId, fromUtc);

        return server
            .Where(d => !local.TryGetValue(d.day, out var l) || l.Count != d.served || l.Checksum != d.checksum)
            .Select(d => d.day)
            .ToList();
    }

    /// <summary>
    /// Fetches the served rows of a day whose ids this computer does not hold.
    /// </summary>
    private static async Task<int> RepairServedDay(long restaurantId, string day)
    {
        var manifest = (await ApiService.GetServedDayManifest(day).ConfigureAwait(false))?.rows ?? new();
        var known = LocalDbService.KnownServedIds(restaurantId, day);

        // Served rows are compared by id only, so a row already held is never fetched again even
        // if its day differs.
        var dubious = manifest.Where(r => !known.Contains(r.id)).Select(r => r.id).ToList();
        return dubious.Count == 0 ? 0 : await FetchServed(dubious).ConfigureAwait(false);
    }

    private static async Task<int> FetchServed(List<string> ids)
    {
        var fetched = 0;
        foreach (var chunk in Batches(ids, FetchBatch))
        {
            var rows = await ApiService.GetServedHistoryByIds(chunk).ConfigureAwait(false);
            if (rows is { Count: > 0 })
            {
                LocalDbService.UpsertServedHistory(rows);
                fetched += rows.Count;
            }
        }
        return fetched;
    }

    /// <summary>
    /// Largest number of ids asked for in one request.
    /// </summary>
    public const int FetchBatch = 200;

    internal static IEnumerable<List<string>> Batches(List<string> ids, int size)
    {
        // For example, 450 ids with size 200 give batches of 200, 200 and 50. An empty list sends
        // no request, and size must be positive.
        for (var i = 0; i < ids.Count; i += size)
            yield return ids.GetRange(i, Math.Min(size, ids.Count - i));
    }
}
