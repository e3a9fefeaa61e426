using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ManagerDesktop.Services;

/// <summary>
/// Keeps the receipt printers' reachability figures fresh while the settings page is open.
/// Each ready printer is asked, on its own transport, whether it will take a job right now;
/// the verdict is kept per transport and destination.
/// </summary>
public static class ReceiptPrinterProbe
{
    /// <summary>
    /// _lock guards _state and _cts; NextAttemptUtc and OnChanged are read and written outside it.
    /// </summary>
    static readonly object _lock = new();
    static readonly System.Collections.Generic.Dictionary<string, (bool ok, string detail)> _state = new();
    static CancellationTokenSource? _cts;

    /// <summary>The next attempt, so a screen can show the countdown.</summary>
    public static DateTime NextAttemptUtc { get; private set; } = DateTime.UtcNow;

    /// <summary>
    /// Rounds up and never goes below zero: 4.2 s left shows 5, an overdue attempt shows 0.
    /// </summary>
    public static int SecondsUntilNextAttempt =>
        Math.Max(0, (int)Math.Ceiling((NextAttemptUtc - DateTime.UtcNow).TotalSeconds));

    public static Action? OnChanged { get; set; }

    public static void Start()
    {
        lock (_lock)
        {
            // Any running loop is cancelled before a new one starts, so calling Start twice still
            // leaves one loop asking.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _ = Task.Run(() => Loop(token));
        }
    }

    public static void Stop()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts = null;
            // Clearing the verdicts makes StateFor report unknown (null) until a new loop asks
            // again.
            _state.Clear();
        }
        // Handlers may also be called from the loop on a thread-pool thread, so they must move to
        // the UI thread themselves.
        OnChanged?.Invoke();
    }

    public static (bool? reachable, string detail) StateFor(ReceiptPrinter printer)
    {
        // Printers without a destination are never probed and always report unknown.
        if (printer == null || !printer.IsReady) return (null, "");
        lock (_lock)
            return _state.TryGetValue(KeyOf(printer), out var entry)
                ? (entry.ok, entry.detail)
                : (null, "");
    }

    // One entry per transport and destination.
    private static string KeyOf(ReceiptPrinter p) =>
        p.transport + "|" + (p.target ?? "").Trim();

    static async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            const int wait = 5;
            NextAttemptUtc = DateTime.UtcNow.AddSeconds(wait);

            // One ask per distinct destination, however many printers share it.
            var asked = new System.Collections.Generic.HashSet<string>();
            foreach (var printer in ReceiptPrinters.Ready)
            {
                if (ct.IsCancellationRequested) return;
                var key = KeyOf(printer);
                // Printers that share a transport and destination are asked only once per round.
                if (!asked.Add(key)) continue;

                var (reachable, detail) = await RawPrinting.CanReachAsync(
                    printer.transport, printer.target);
                // Checked again after the await, under the lock Stop and Start cancel under, so a
                // verdict arriving after Stop cannot refill the cleared state.
                lock (_lock)
                {
                    if (ct.IsCancellationRequested) return;
                    _state[key] = (reachable, detail);
                }
                OnChanged?.Invoke();
            }
            lock (_lock)
            {
                // Drop verdicts for destinations no ready printer uses any more.
                foreach (var key in _state.Keys.ToList())
                    if (!asked.Contains(key)) _state.Remove(key);
            }
            // Reset after the round because asking can outlast the wait; a round taking 8 s would
            // otherwise show 0 for the whole countdown.
            NextAttemptUtc = DateTime.UtcNow.AddSeconds(wait);
            OnChanged?.Invoke();

            try
            {
                // Cancelling the token ends the wait at once, so Stop does not wait out the 5
                // seconds.
                await Task.Delay(TimeSpan.FromSeconds(wait), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
