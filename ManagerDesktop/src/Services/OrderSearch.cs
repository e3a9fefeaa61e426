using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

// Paging common to the restaurant's order browse, merging the website's orders
// with the ones the device holds locally. A "group" is one contiguous band of the
// listing, as counted per sort by both the website and the device.
//
// The server owns its page boundaries, so the app asks how many orders each group
// holds on each side, lays those bands out in the chosen order, and fetches only
// the runs that fall within the requested page.
public static class OrderSearch
{
    // The server windows to the last ServerDays calendar days.
    public const int ServerDays = 90;

    // The groups each sort tiers into.
    public static int GroupCount(string sort) => sort switch
    {
        "unprinted_first" or "printed_first" => 5,
        "oldest_first" or "newest_first" => 1,
        _ => 2,
    };

    // The first day of the server's window, counted from this client's today.
    public static DateTime SplitDay() => TimeZoneUtil.Today().AddDays(-(ServerDays - 1));

    // The bands a listing runs through in order. Each band's offset is counted
    // within its own side, across that side's earlier groups.
    private static List<(bool IsLocal, int Group, int Offset, int Count)> Segments(
        string sort, IReadOnlyList<int> server, IReadOnlyList<int> local)
    {
        // A group missing from the counts reads as zero.
        static int At(IReadOnlyList<int> counts, int g) =>
            g < counts.Count ? Math.Max(0, counts[g]) : 0;

        // Tuples are unnamed here; the return type names their elements as IsLocal, Group, Offset
        // and Count.
        var segments = new List<(bool, int, int, int)>();
        // Oldest first ignores the group split: each side becomes one band at offset zero, holding
        // that side's whole count.
        if (sort == "oldest_first")
        {
            // Oldest first lists the device's own orders ahead of the website's.
            segments.Add((true, 0, 0, local.Sum()));
            segments.Add((false, 0, 0, server.Sum()));
        }
        else
        {
            int serverOffset = 0;
            int localOffset = 0;
            // Within each group the website's band comes before the device's. For example, server
            // [3,4] and local [2,1] give the bands S0 (offset 0, count 3), L0 (0, 2), S1 (3, 4)
            // and L1 (2, 1).
            for (int g = 0; g < GroupCount(sort); g++)
            {
                segments.Add((false, g, serverOffset, At(server, g)));
                serverOffset += At(server, g);
                segments.Add((true, g, localOffset, At(local, g)));
                localOffset += At(local, g);
            }
        }
        return segments;
    }

    // Where one order stands in the merged listing, given its position on its own
    // side. `sidePosition` is the zero-based position that side reported for it.
    public static int Position(
        string sort, IReadOnlyList<int> server, IReadOnlyList<int> local,
        bool isLocal, int group, int sidePosition)
    {
        int before = 0;
        foreach (var (IsLocal, g, segOffset, count) in Segments(sort, server, local))
        {
            // The order sits (sidePosition - segOffset) rows into its band. With the bands above,
            // a local order in group 1 at side position 2 lands at 3+2+4+0 = 9.
            if (IsLocal == isLocal && g == group) return before + (sidePosition - segOffset);
            before += count;
        }
        // A group absent from the layout places the order after the last row.
        return before;
    }

    // What to fetch for the orders `limit` rows from `offset`, as contiguous runs
    // per side, in the order they belong to. One download per run.
    public static List<Piece> Plan(
        string sort, IReadOnlyList<int> server, IReadOnlyList<int> local, int offset, int limit)
    {
        var pieces = new List<Piece>();
        // A zero or negative limit never passes the hi > lo test, so it yields no pieces.
        int end = offset + limit;

        int start = 0;
        foreach (var (isLocal, _, segOffset, count) in Segments(sort, server, local))
        {
            int lo = Math.Max(offset, start);
            int hi = Math.Min(end, start + count);
            // Empty bands never produce a piece, so two bands of one side separated only by an
            // empty band of the other side join below.
            if (hi > lo)
            {
                // With the bands above, offset 4 and limit 4 (end 8) give local offset 1, count 1
                // from L0, then server offset 3, count 3 from S1. The loop then stops at start 9.
                var piece = new Piece(isLocal, segOffset + (lo - start), hi - lo);
                // Adjoining runs from the same side merge into one.
                if (pieces.Count > 0 && pieces[^1].Local == isLocal
                    && pieces[^1].Offset + pieces[^1].Count == piece.Offset)
                    pieces[^1] = pieces[^1] with { Count = pieces[^1].Count + piece.Count };
                else
                    pieces.Add(piece);
            }
            start += count;
            // Every later band starts at or past the page end, so nothing further can fall in.
            if (start >= end) break;
        }
        return pieces;
    }

    // One contiguous run of rows to fetch from one side.
    public readonly record struct Piece(bool Local, int Offset, int Count);

    /// <summary>
    /// Only network failures, cancellations and 5xx answers send the read offline; other API errors
    /// reach the caller.
    /// </summary>
    private static bool Unreachable(Exception e) => e is HttpRequestException
        || e is TaskCanceledException || (e is ApiException a && a.StatusCode >= 500);

    // One page of the merged listing.
    public sealed class Result
    {
        public int Total { get; init; }
        public int LocalTotal { get; init; }
        public List<Order> Orders { get; init; } = new();
        public bool ServerUnreachable { get; init; }
    }

    /// <summary>
    /// A far-future bound, passed for device reads in place of the window start used online.
    /// </summary>
    private static readonly DateTime EndOfTime = new(9999, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static async Task<Result> ReadOffline(long restaurantId, string sort, int offset, int pageSize)
    {
        // With no restaurant there is nothing local to read, but the result still flags the server
        // as unreachable.
        if (restaurantId <= 0) return new Result { ServerUnreachable = true };
        var counts = await ReadLocal(
            () => LocalDbService.CountOrderGroups(restaurantId, null, EndOfTime, sort))
            ?? new int[GroupCount(sort)];
        var orders = await ReadLocal(
            () => LocalDbService.GetOrdersSorted(restaurantId, null, EndOfTime, sort,
                pageSize, offset)) ?? new List<Order>();
        // Offline the listing is the device's rows alone, so both totals are the local count.
        return new Result { Orders = orders, Total = counts.Sum(), LocalTotal = counts.Sum(), ServerUnreachable = true };
    }

    public static async Task<Result> ReadPage(long restaurantId, string sort, int page, int pageSize)
    {
        var split = SplitDay();
        // The device's own rows are bounded at the start of the server's window.
        var localBeforeUtc = TimeZoneUtil.DayStartUtc(split);
        // A failed local read comes back null and counts as zero groups; it never triggers the
        // offline path.
        var local = restaurantId > 0
            ? await ReadLocal(() => LocalDbService.CountOrderGroups(restaurantId, null, localBeforeUtc, sort))
                  ?? new int[GroupCount(sort)]
            : new int[GroupCount(sort)];
        // For example, page 2 at 25 per page starts at row 50.
        int offset = page * pageSize;
        try
        {
            if (local.Sum() == 0)
            {
                // With no local orders the website answers the page alone.
                var r = await ApiService.SearchOrders(sort, split, null, pageSize, offset) ?? new();
                return new Result { Orders = r.orders, Total = r.total };
            }
            // A zero limit and offset; only the group counts of this answer are used.
            var counted = await ApiService.SearchOrders(sort, split, null, 0, 0);
            var server = counted?.groups ?? new List<int>();
            var rows = new List<Order>();
            // Pieces come in listing order, so appending them keeps the page sorted.
            foreach (var piece in Plan(sort, server, local, offset, pageSize))
            {
                if (piece.Local)
                {
                    var part = await ReadLocal(() =>
                        LocalDbService.GetOrdersSorted(restaurantId, null, localBeforeUtc,
                            sort, piece.Count, piece.Offset));
                    rows.AddRange(part ?? new List<Order>());
                }
                else
                {
                    var part = await ApiService.SearchOrders(sort, split, null, piece.Count, piece.Offset);
                    rows.AddRange(part?.orders ?? new List<Order>());
                }
            }
            return new Result { Orders = rows, Total = server.Sum() + local.Sum(), LocalTotal = local.Sum() };
        }
        catch (Exception e) when (Unreachable(e))
        {
            // A failure part way through drops the rows gathered so far, and the whole page is
            // reread from the device.
            return await ReadOffline(restaurantId, sort, offset, pageSize);
        }
    }

    // The page, at `pageSize`, that holds the order a request for `day` landed on,
    // from the website's match or the device's own. Null when neither side has one.
    public static async Task<Landing?> Locate(long restaurantId, string sort, DateTime day, int pageSize)
    {
        var split = SplitDay();
        var localBeforeUtc = TimeZoneUtil.DayStartUtc(split);
        // Both ends of the day go as instants.
        var dayStartUtc = TimeZoneUtil.DayStartUtc(day.Date);
        var dayEndUtc = TimeZoneUtil.DayStartUtc(day.Date.AddDays(1));
        OrderSearchPage? answer;
        try
        {
            answer = await ApiService.SearchOrders(sort, split, null, 0, 0, day.Date);
        }
        catch (Exception e) when (Unreachable(e))
        {
            // Offline: answer from the device's own rows alone.
            if (restaurantId <= 0) return null;
            var here = await ReadLocal(() => LocalDbService.LocateOrder(
                restaurantId, null, EndOfTime, sort, dayStartUtc, dayEndUtc));
            // Offline the listing is local only, so the side position is already the merged one.
            // For example, position 57 at 25 per page is page 2.
            return here is null ? null : new Landing(here.Position / pageSize, here.OrderId, here.OnDay);
        }
        var server = answer?.groups ?? new List<int>();
        var serverHit = answer?.target;
        // The device is only searched when it holds local orders at all.
        var local = restaurantId > 0
            ? await ReadLocal(() => LocalDbService.CountOrderGroups(
                  restaurantId, null, localBeforeUtc, sort))
                  ?? new int[GroupCount(sort)]
            : new int[GroupCount(sort)];
        LocalDbService.Located? localHit = local.Sum() > 0
            ? await ReadLocal(() => LocalDbService.LocateOrder(
                  restaurantId, null, localBeforeUtc, sort, dayStartUtc, dayEndUtc))
            : null;
        bool chooseLocal;
        // A website match on the day outranks a device match on the day.
        if (serverHit is { on_day: true }) chooseLocal = false;
        else if (localHit is { OnDay: true }) chooseLocal = true;
        else if (serverHit is null && localHit is null) return null;
        else if (serverHit is null) chooseLocal = true;
        else if (localHit is null) chooseLocal = false;
        else
        {
            // Neither is on the day: the one nearer to it wins, a tie going to the
            // device.
            static TimeSpan Distance(DateTime atUtc, DateTime dayStartUtc, DateTime dayEndUtc) =>
                atUtc < dayStartUtc ? dayStartUtc - atUtc
                : atUtc >= dayEndUtc ? atUtc - dayEndUtc
                : TimeSpan.Zero;
            var createdUtc = TimeZoneUtil.AsUtc(serverHit.created_at);
            // Distance is zero inside the day, otherwise the gap to the day's start or end; <=
            // sends ties to the device.
            chooseLocal = Distance(localHit.CreatedUtc, dayStartUtc, dayEndUtc)
                <= Distance(createdUtc, dayStartUtc, dayEndUtc);
        }
        // Integer division of the merged position by pageSize gives the zero-based page.
        return chooseLocal
            ? new Landing(Position(sort, server, local, true, localHit!.Group, localHit.Position) / pageSize,
                          localHit.OrderId, localHit.OnDay)
            : new Landing(Position(sort, server, local, false, serverHit!.group, serverHit.position) / pageSize,
                          serverHit.order_id, serverHit.on_day);
    }

    private static async Task<T?> ReadLocal<T>(Func<T> read) where T : class
    {
        // Runs the synchronous read off the caller's thread. Any failure yields null, and callers
        // substitute empty counts or rows.
        try { return await Task.Run(read); } catch { return null; }
    }

    public sealed record Landing(int Page, string OrderId, bool OnDay);
}
