using System.Net.Sockets;

namespace ManagerDesktop.Services;

/// <summary>
/// Tells which printers are reachable, and does so up front rather than after a wasted print.
///
/// Every few seconds each printer with an address is probed. The probe opens a connection
/// and drops it again, and sends no job. When a printer comes back, the site is told.
///
/// Finding a mac is the other half. Each reachable printer that isn't yet known by its mac
/// has the mac resolved and reported. When a printer that can be re-found by its mac stops
/// answering, the local network is swept for the address it answers at now. That sweep runs
/// at most once a minute, and never twice at the same time.
/// </summary>
public static class PrinterProbe
{
    /// <summary>
    /// The printer's last probe result, and the problem when it couldn't be reached.
    /// Both are <c>null</c> and empty when there hasn't been a probe yet, because the printer
    /// has no address or the probe isn't running.
    /// </summary>
    public static (bool? Reachable, string Problem) StateFor(string printerId)
    {
        // Each entry was recorded at the address the printer had in that round. Loop drops an
        // entry once the address changes.
        lock (_lock)
        {
            return _reach.TryGetValue(printerId, out var c) ? (c.Reachable, c.Problem) : (null, "");
        }
    }

    /// <summary>Reachability not yet known is taken as likely rather than refused.</summary>
    public static bool KnowsUnreachable(string printerId)
    {
        // Only an explicit false counts. A printer with no probe yet reads as null here, so it
        // isn't refused.
        var (reachable, _) = StateFor(printerId);
        return reachable == false;
    }

    /// <summary>Seconds until the next probe round starts.</summary>
    public static int SecondsUntilNextAttempt =>
        Math.Max(0, (int)Math.Ceiling((NextAttemptUtc - DateTime.UtcNow).TotalSeconds));
    /// <summary>
    /// Starts at now, so SecondsUntilNextAttempt reads 0 until the first round sets it.
    /// </summary>
    public static DateTime NextAttemptUtc { get; private set; } = DateTime.UtcNow;

    /// <summary>Raised after every probe round and on Stop. It is raised on another thread.</summary>
    public static Action? OnChanged { get; set; }

    private static readonly object _lock = new();
    private static CancellationTokenSource? _cts;

    /// <summary>What each printer was last found as, and the address it was probed at. An entry
    /// is dropped when its printer goes away or gets a new address.</summary>
    private static readonly Dictionary<string, (bool Reachable, string Problem, string Address)> _reach = new();

    /// <summary>Starts the probe loop, or restarts it if it is already running. Any change to
    /// the printers restarts it and forgets what has been reported.</summary>
    public static void Start()
    {
        lock (_lock)
        {
            // An old loop still waiting on its probes returns at its cancellation check after
            // them. It never writes over the new loop's state.
            _cts?.Cancel();
            // Removing before adding keeps exactly one subscription, however often Start runs.
            OrderPrinters.Changed -= OnPrintersChanged;
            OrderPrinters.Changed += OnPrintersChanged;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _ = Task.Run(() => Loop(ct));
        }
    }

    public static void Stop()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts = null;
            // Cleared, so after a restart every printer reads as not yet probed and every mac is
            // reported again.
            _reach.Clear();
            _reported.Clear();
            OrderPrinters.Changed -= OnPrintersChanged;
        }
        // Raised after the lock is released, so a handler never runs while the lock is held.
        OnChanged?.Invoke();
    }

    private static void OnPrintersChanged()
    {
        // Start keeps _reported, so it is cleared here. That way the new printer list has its macs
        // reported afresh.
        ForgetReports();
        Start();
    }

    // =====================================================================
    // Reaching them

    private static async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A printer without an address is neither probed nor kept in _reach.
            var printers = OrderPrinters.All.Where(p => p.HasAddress).ToList();
            lock (_lock) // drop reach for a printer gone or with a new address
                foreach (var id in _reach.Keys.ToList())
                    if (!printers.Any(p => p.Id == id && p.Address == _reach[id].Address))
                        _reach.Remove(id);

            // Every printer at once: there's no ordering between them, and a round takes as
            // long as the slowest one.
            var results = await Task.WhenAll(printers.Select(async p =>
                (Printer: p, Reach: await RawPrinting.CanReachAsync("network", p.Address))));
            // A cancel during the probes means Start or Stop ran. These results belong to an old
            // printer list and are dropped.
            if (ct.IsCancellationRequested) return;

            // Work out what changed before anything is reported. Printers that come back in
            // the same round are then reported together.
            var came = new List<string>();
            lock (_lock)
                foreach (var (printer, (reachable, problem)) in results)
                {
                    // was is null for a printer seen for the first time or at a new address. So
                    // null→true and false→true are both reported as coming back, and true→true is
                    // not.
                    var was = _reach.TryGetValue(printer.Id, out var previous) ? (bool?)previous.Reachable : null;
                    // The problem text is kept only while the printer is unreachable.
                    _reach[printer.Id] = (reachable, reachable ? "" : problem, printer.Address);
                    if (reachable && was != true) came.Add(printer.Id);
                }
            // Sent outside the lock, once the whole round has been recorded.
            foreach (var id in came) WsService.SendPrinterReachable(id);

            // Report the mac of each reachable printer that isn't yet known by one.
            LearnIdentities(results);

            // A printer known by its mac that didn't answer is searched for around the network.
            MaybeSweepForMissing(results, ct);

            int delaySeconds = 5;
            // Set before OnChanged, so handlers see the countdown for the delay that is about to
            // start.
            NextAttemptUtc = DateTime.UtcNow.AddSeconds(delaySeconds);
            OnChanged?.Invoke();
            try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    // =====================================================================
    // Reporting what they are now

    // Maps printerId|mac|address to when we last told the server. It is cleared when the
    // printers change and on Stop, so the site hears the full picture again. An entry whose
    // report hasn't come back yet holds DateTime.MaxValue, so the same report isn't sent
    // twice at once.
    private static readonly Dictionary<string, DateTime> _reported = new();
    /// <summary>
    /// A report sent less than five minutes ago is skipped. An older one is sent again.
    /// </summary>
    private static readonly TimeSpan ReportMemory = TimeSpan.FromMinutes(5);

    internal static void ResetForTests()
    {
        ForgetReports();
        _nextSweepUtc = DateTime.MinValue;
        Interlocked.Exchange(ref _sweeping, 0);
    }

    private static void ForgetReports() { lock (_lock) _reported.Clear(); }

    private static async Task ReportIdentityAsync(string printerId, string mac, string address)
    {
        var key = $"{printerId}|{mac}|{address}";
        lock (_lock)
        {
            // MaxValue marks a send still in flight. Both an in-flight key and a recent one return
            // here.
            if (_reported.TryGetValue(key, out var when) && (when == DateTime.MaxValue || DateTime.UtcNow - when < ReportMemory))
                return;
            // Claimed inside the lock and before the await, so a concurrent caller with the same
            // key returns above.
            _reported[key] = DateTime.MaxValue;
        }
        bool sent = false;
        // On success the send time is stored. On failure or an exception the key is removed, so a
        // later round can try again.
        try { sent = await WsService.SendPrinterIdentity(printerId, mac, address); }
        finally { lock (_lock) { if (sent) _reported[key] = DateTime.UtcNow; else _reported.Remove(key); } }
    }

    /// <summary>
    /// For each reachable printer that isn't yet known by its mac, the mac is resolved in the
    /// background and reported.
    /// </summary>
    private static void LearnIdentities(IEnumerable<(OrderPrinter Printer, (bool Reachable, string Problem) Reach)> results)
    {
        // Without a mac resolver, neither learning nor sweeping runs.
        if (!MacResolver.Supported) return;
        foreach (var (printer, (reachable, _)) in results)
            if (reachable && !printer.CanBeReFound && printer.Id.Length > 0)
            {
                var address = printer.Address;
                var id = printer.Id;
                _ = Task.Run(async () =>
                {
                    var mac = await MacResolver.ResolveAsync(address);
                    // An empty result means the mac couldn't be read, and nothing is reported.
                    if (mac.Length == 0) return;
                    await ReportIdentityAsync(id, mac, address);
                });
            }
    }

    // =====================================================================
    // When a printer known by its mac can't be reached

    private static int _sweeping;
    private static DateTime _nextSweepUtc = DateTime.MinValue;
    private const int SweepSeconds = 60;

    /// <summary>
    /// Sweeps the network for printers that can be re-found by their mac but didn't answer.
    /// It runs at most once every <see cref="SweepSeconds"/> seconds, and never twice at once.
    /// </summary>
    private static void MaybeSweepForMissing(IEnumerable<(OrderPrinter Printer, (bool Reachable, string Problem) Reach)> results, CancellationToken ct)
    {
        if (!MacResolver.Supported) return;
        var missing = results
            .Where(r => !r.Reach.Reachable && r.Printer.CanBeReFound && r.Printer.Id.Length > 0)
            .Select(r => r.Printer).ToList();
        if (missing.Count == 0) return;
        // The cheap checks come before the flag is claimed. A round that skips here leaves the
        // next sweep time alone.
        if (DateTime.UtcNow < _nextSweepUtc) return;
        if (Interlocked.CompareExchange(ref _sweeping, 1, 0) != 0) return;
        // The minute counts from the start of a sweep, not its end.
        _nextSweepUtc = DateTime.UtcNow.AddSeconds(SweepSeconds);
        // Any failure just ends the sweep. The flag is always released, so the next due sweep can
        // run.
        _ = Task.Run(async () => { try { await SweepAsync(missing, ct); } catch { } finally { Interlocked.Exchange(ref _sweeping, 0); } });
    }

    /// <summary>The mac of whatever network printer answers at this address. It is empty when
    /// nothing answers or the mac can't be read.</summary>
    private static async Task<string> IdentifyAsync(string address)
    {
        // Only a host that answers on the printer port is asked for its mac.
        if (!(await RawPrinting.CanReachAsync("network", address)).ok) return "";
        return await MacResolver.ResolveAsync(address);
    }

    private static async Task SweepAsync(List<OrderPrinter> missing, CancellationToken ct)
    {
        // The scan asks every host at once, 64 at a time.
        var hosts = await PrinterScanner.ScanNetworkAsync(ct);
        if (ct.IsCancellationRequested || hosts.Count == 0) return;
        // Hosts that already belong to a printer are skipped. The rest are identified one by
        // one, and a mac that a missing printer is known by is reported at its new address.
        var taken = OrderPrinters.All.Where(p => p.HasAddress)
                    .Select(p => NetworkPrinter.ParseAddress(p.Address).Host)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var wanted = missing.Select(p => p.Mac).ToHashSet(StringComparer.Ordinal);
        var candidates = hosts.Where(f => f.Transport == "network" && !taken.Contains(f.Target))
                               .Select(f => f.Target).ToList();
        foreach (var address in candidates)
        {
            if (ct.IsCancellationRequested) return;
            var mac = await IdentifyAsync(address);
            // Several missing printers can share one mac, and each one is reported at the new
            // address.
            if (mac.Length != 0 && wanted.Contains(mac))
                foreach (var p in missing.Where(p => p.Mac == mac))
                    await ReportIdentityAsync(p.Id, mac, address);
        }
    }

    /// <summary>
    /// Every network printer found around this computer, except those at another printer's
    /// address. Each comes with its mac where it can be read, and the one remembered for this
    /// printer comes first.
    /// </summary>
    public static async Task<List<Candidate>> FindCandidatesAsync(OrderPrinter printer, CancellationToken ct = default)
    {
        var hosts = await PrinterScanner.ScanNetworkAsync(ct);
        // The printer itself isn't excluded, so its own current address can come back as a
        // candidate.
        var others = OrderPrinters.All.Where(p => p.Id != printer.Id && p.HasAddress)
                                       .Select(p => NetworkPrinter.ParseAddress(p.Address).Host)
                                       .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var found = new List<Candidate>();
        foreach (var f in hosts)
        {
            if (ct.IsCancellationRequested) break;
            if (f.Transport != "network" || others.Contains(f.Target)) continue;
            var mac = await IdentifyAsync(f.Target);
            // A mac that couldn't be read never counts as remembered.
            found.Add(new Candidate(f.Target, mac, printer.CanBeReFound && mac.Length > 0 && mac == printer.Mac));
        }
        // OrderByDescending is stable, so the candidates after the remembered one keep the scan's
        // address order.
        return found.OrderByDescending(c => c.IsRemembered).ToList();
    }

    /// <param name="Address">host:port</param>
    /// <param name="Mac">empty when it can't be read</param>
    /// <param name="IsRemembered">true when this is the mac remembered for the printer</param>
    public sealed record Candidate(string Address, string Mac, bool IsRemembered);
}
