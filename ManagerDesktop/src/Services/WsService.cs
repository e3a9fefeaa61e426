using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

/// <summary>
/// WebSocket connection to the server's live feed for one restaurant.
/// Raises order, menu, availability and printer notifications, and runs print
/// jobs when this machine acts as a print agent. Reconnects automatically.
/// </summary>
public static class WsService
{
    private static readonly object _lock = new();
    private static CancellationTokenSource? _cts;
    /// <summary>
    /// Set only while a connection is open and read by SendAsync; null between connections.
    /// </summary>
    private static ClientWebSocket? _socket;

    // Close code the server sends when the restaurant's service has stopped.
    public const int CloseServiceStopped = 4001;
    private const string DefaultServiceStoppedNotice =
        "This restaurant's service has stopped.";

    // Raised from the websocket read loop. Each handler is isolated so one
    // failing subscriber cannot stop the others or break the read loop.
    private static void RaiseAll(Action? handlers)
    {
        if (handlers is null) return;
        // Walking the invocation list lets each handler fail on its own.
        foreach (Action handler in handlers.GetInvocationList())
        {
            try { handler(); } catch { }
        }
    }

    private static void RaiseAll<T>(Action<T>? handlers, T arg)
    {
        if (handlers is null) return;
        foreach (Action<T> handler in handlers.GetInvocationList())
        {
            try { handler(arg); } catch { }
        }
    }

    internal static readonly TimeSpan OrdersNotifyDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Clears every frame handler and the once-only service-stopped guard.
    /// </summary>
    internal static void ResetFrameSubscribersForTests()
    {
        OnPrintersChanged = null;
        OnPrintJobsChanged = null;
        OnMenuSoldOutChanged = null;
        OnTakeawayPauseChanged = null;
        OnTakeawayBusyChanged = null;
        OnPickupTimesChanged = null;
        OnOpeningChanged = null;
        OnOrdersChanged = null;
        OnConnected = null;
        OnServiceStopped = null;
        OnLoginRefused = null;
        Interlocked.Exchange(ref _serviceStoppedRaised, 0);
    }

    public static event Action? OnPrintersChanged;
    public static event Action? OnPrintJobsChanged;
    public static event Action<IReadOnlyList<SoldOutChange>>? OnMenuSoldOutChanged;
    public static event Action<TakeawayPause>? OnTakeawayPauseChanged;
    public static event Action<TakeawayBusy>? OnTakeawayBusyChanged;
    public static event Action<PickupTimesInfo>? OnPickupTimesChanged;
    public static event Action<OpeningState>? OnOpeningChanged;

    /// <summary>
    /// All order ids changed since the last notification, de-duplicated, after
    /// frames that arrived close together have been coalesced.
    /// </summary>
    public static event Action<IReadOnlyCollection<string>>? OnOrdersChanged;
    public static event Action? OnConnected;

    /// <summary>
    /// Fired when the server has stopped this restaurant's service (close code
    /// 4001, or a refused connection with HTTP 403). The socket is not
    /// reconnected afterwards. Raised on the socket's read loop.
    /// </summary>
    public static event Action<string>? OnServiceStopped;

    /// <summary>
    /// Fired when the server refuses the connection with HTTP 401.
    /// </summary>
    public static event Action? OnLoginRefused;

    /// <summary>
    /// An empty result means the platform parameter is left out of the URL.
    /// </summary>
    private static string Platform() =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "";

    /// <summary>
    /// When set, the connection registers this machine as a print agent.
    /// </summary>
    public static bool PrintAgentEnabled { get; set; }

    // Preferred over ApiService.Token when set. Read at connect time, so a
    // reconnect picks up whatever token is current.
    public static string? SocketToken { get; set; }

    public static string CurrentToken => !string.IsNullOrEmpty(SocketToken)
        ? SocketToken : ApiService.Token;

    /// <summary>
    /// Called before every connection attempt, with whether it is the first
    /// attempt and whether the previous one was refused.
    /// </summary>
    public static Func<ConnectAttempt, Task>? BeforeConnect { get; set; }

    public static string TokenRole(string? token)
    {
        if (string.IsNullOrEmpty(token)) return "";
        try
        {
            string[] parts = token.Split('.');
            if (parts.Length < 2) return "";
            // JWT segments use the URL-safe base64 alphabet, which Convert.FromBase64String does
            // not accept.
            string b64 = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores base64 padding: a 10-character segment gets (4 - 2) % 4 = 2 '=' and becomes
            // 12; a 12-character one gets none.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            return doc.RootElement.TryGetProperty("role", out var role)
                   && role.ValueKind == JsonValueKind.String
                   ? role.GetString() ?? ""
                   : "";
        }
        catch
        {
            return "";
        }
    }

    internal static readonly TimeSpan LapseMargin = TimeSpan.FromMinutes(2);

    public static bool TokenLapsed(string? token, DateTimeOffset now, TimeSpan margin)
    {
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            string[] parts = token.Split('.');
            if (parts.Length < 2) return false;
            string b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            // A token with no numeric exp is treated as never lapsing.
            if (!doc.RootElement.TryGetProperty("exp", out var exp)
                || !exp.TryGetInt64(out long expSec))
                return false;
            // Lapsed once expiry is within the margin: with the 2-minute margin, a token that
            // expires in 90 seconds already counts as lapsed.
            return DateTimeOffset.FromUnixTimeSeconds(expSec) <= now + margin;
        }
        catch
        {
            return false;
        }
    }

    public record AgentPrintJob(
        string JobId,
        string PrinterId,
        string PrinterName,
        string Address,
        int PaperColumns,
        string MediaType,
        int Copies,
        PrintTicket Ticket);

    /// <summary>One ticket's outcome.</summary>
    public record PrintOutcome(bool Ok, string Code);

    /// <summary>
    /// The print agent's handler. WsService owns the socket and the reconnect,
    /// the handler does the actual printing.
    /// </summary>
    public static Func<AgentPrintJob, Task<PrintOutcome>>? OnPrintJob { get; set; }

    /// <summary>
    /// One connection attempt, handed to <see cref="BeforeConnect"/>.
    /// </summary>
    public readonly record struct ConnectAttempt(bool First, bool Refused);

    /// <summary>
    /// A ticket that has waited this long since it arrived is not printed
    /// and is reported back as failed.
    /// </summary>
    internal static readonly TimeSpan StaleTicketAfter = TimeSpan.FromSeconds(25);

    // How often the server is told a job is still printing.
    internal static readonly TimeSpan StillPrintingEvery = TimeSpan.FromSeconds(10);

    // A connection that stayed open this long resets the backoff.
    private static readonly TimeSpan StableConnection = TimeSpan.FromSeconds(30);

    private static readonly SemaphoreSlim _sendLock = new(1, 1);
    private static readonly SemaphoreSlim _printLock = new(1, 1);

    public const int MaxCopies = 10;

    /// <summary>
    /// Starts the socket and keeps it alive with backoff.
    /// </summary>
    public static void Start(long restaurantId)
    {
        CancellationToken ct;
        lock (_lock)
        {
            // The previous loop stops on its own cancelled token; only the new loop sees the new
            // one.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
            // A new session starts afresh, so a later stop is reported again.
            SocketToken = null;
            Interlocked.Exchange(ref _serviceStoppedRaised, 0);
            Task.Run(() => RunLoop(restaurantId, ct));
        }
    }

    public static void Stop()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts = null;
        }
    }

    public static bool IsRunning
    {
        get { lock (_lock) return _cts is not null; }
    }

    private static async Task RunLoop(long restaurantId, CancellationToken ct)
    {
        bool refused = false;
        bool first = true;
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            if (BeforeConnect is { } before)
            {
                try { await before(new ConnectAttempt(First: first, Refused: refused)); }
                catch { }
                // BeforeConnect may take a while, so a Stop issued meanwhile is honoured before
                // connecting.
                if (ct.IsCancellationRequested) return;
            }
            first = false;
            var span = new ConnectionSpan();
            try { await Connect(restaurantId, span, ct); }
            catch { }
            refused = span.Refused;
            // A connection that never opened lasts zero, so only a link that stayed up for 30s
            // resets the backoff.
            if (span.Lasted >= StableConnection)
                failures = 0;
            // The delay is taken before the count goes up, so the first retry uses failures = 0: a
            // 3s base, scaled to 1.5-3s.
            TimeSpan delay = ReconnectDelay(failures);
            failures++;
            // After ServiceStopped has called Stop, the token is cancelled, so this delay throws
            // and the loop ends instead of reconnecting.
            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    // About 3s, 6s, 12s, 24s, then 30s, with up to 50% jitter subtracted so a
    // fleet of clients does not reconnect in step.
    internal static TimeSpan ReconnectDelay(int failures) =>
        TimeSpan.FromSeconds(
            Math.Min(3 << Math.Clamp(failures, 0, 4), 30) * (0.5 + 0.5 * Random.Shared.NextDouble()));

    public static string DeviceLabel()
    {
        try
        {
            string name = Environment.MachineName.Trim();
            // A blank machine name is sent as an empty label.
            return name.Length > 0 ? name : "";
        }
        catch
        {
            return "";
        }
    }

    private static async Task Connect(long restaurantId, ConnectionSpan span, CancellationToken ct)
    {
        string baseUrl = ApiService.BaseUrl.Replace("https://", "wss://").Replace("http://", "ws://");
        // The token goes into the query string, so it must be escaped.
        string token = Uri.EscapeDataString(CurrentToken ?? "");
        string url = $"{baseUrl}/ws?restaurant_id={restaurantId}&token={token}";
        if (PrintAgentEnabled)
        {
            url += "&print_agent=1";
            url += "&device_label=" + Uri.EscapeDataString(DeviceLabel());
            string platform = Platform();
            // On other platforms the parameter is left out entirely rather than sent empty.
            if (platform.Length > 0)
                url += "&platform=" + platform;
        }

        using var ws = new ClientWebSocket();
        // Without this, HttpStatusCode is not filled in after a failed handshake, and 401 and 403
        // could not be told apart from other failures.
        ws.Options.CollectHttpResponseDetails = true;
        try
        {
            await ws.ConnectAsync(new Uri(url), ct);
        }
        catch
        {
            // A cancelled connect is passed straight on, so a Stop or a restart is never counted
            // as a refusal or a stopped service.
            if (ct.IsCancellationRequested) throw;
            // A 401 marks the attempt as refused so the next BeforeConnect sees Refused = true;
            // the loop keeps retrying.
            span.Refused = ws.HttpStatusCode == HttpStatusCode.Unauthorized;
            // A 403 ends the session just like close code 4001, with the default notice.
            if (ws.HttpStatusCode == HttpStatusCode.Forbidden)
                ServiceStopped("");
            if (span.Refused)
                RaiseAll(OnLoginRefused);
            throw;
        }
        // When cancellation lands just as the handshake completes, the socket is never published
        // and OnConnected is not raised.
        if (ct.IsCancellationRequested) return;

        _socket = ws;
        span.OpenedAt = DateTime.UtcNow;
        RaiseAll(OnConnected);
        try
        {
            // Messages larger than 64 KiB arrive over several reads and are joined in the stream.
            byte[] buf = new byte[65536];
            // Reused across messages rather than a fresh MemoryStream per frame.
            var stream = new MemoryStream();
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // Resets the length but keeps the capacity, so each message starts empty without
                // reallocating.
                stream.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Only close code 4001 ends the session; any other close just returns, and
                        // RunLoop reconnects after the backoff.
                        if (result.CloseStatus == (WebSocketCloseStatus)CloseServiceStopped)
                            ServiceStopped(result.CloseStatusDescription ?? "");
                        return;
                    }
                    stream.Write(buf, 0, result.Count);
                } while (!result.EndOfMessage);
                // GetBuffer returns the whole backing array, which is kept between messages, so
                // the decode must stop at stream.Length rather than at the array's end.
                HandleMessage(Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length));
            }
        }
        finally
        {
            // Clears the shared socket only if it still points to this connection, so a newer
            // connection that has already published its own socket keeps it.
            Interlocked.CompareExchange(ref _socket, null, ws);
        }
    }

    /// <summary>Stops the socket and raises OnServiceStopped once per session.</summary>
    private static void ServiceStopped(string notice)
    {
        // Only the first caller per session gets past this; Start and the test reset put the flag
        // back to 0.
        if (Interlocked.Exchange(ref _serviceStoppedRaised, 1) != 0) return;
        Stop();
        RaiseAll(OnServiceStopped, string.IsNullOrWhiteSpace(notice)
            ? DefaultServiceStoppedNotice : notice);
    }

    private static int _serviceStoppedRaised;

    /// <summary>
    /// Returns true when the socket accepted the write.
    /// </summary>
    private static async Task<bool> SendAsync(object message)
    {
        var ws = _socket;
        // Between connections there is no socket, so the message is dropped and false is returned.
        if (ws is null || ws.State != WebSocketState.Open) return false;
        var json = JsonSerializer.Serialize(message);
        var bytes = Encoding.UTF8.GetBytes(json);
        // Serialising happens outside the lock. The lock keeps to one send at a time, as
        // ClientWebSocket allows only one outstanding send.
        await _sendLock.WaitAsync();
        try
        {
            // Not tied to the session token, so a Stop does not abort a write already under way.
            await ws.SendAsync(new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        catch { return false; }
        finally { _sendLock.Release(); }
    }

    private static void HandlePrintJob(JsonElement payload)
    {
        var handler = OnPrintJob;
        if (handler is null) return;
        // Without a job id there is nothing to acknowledge, so the job is dropped silently.
        var jobId = payload.TryGetProperty("job_id", out var id) ? id.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(jobId)) return;
        var printerId = payload.TryGetProperty("printer_id", out var pid) ? pid.GetString() ?? "" : "";
        var printerName = payload.TryGetProperty("printer_name", out var pname) ? pname.GetString() ?? "" : "";
        var copies = 1;
        // Missing, non-integer, zero or negative counts give 1; larger ones are capped: 25 becomes
        // 10.
        if (payload.TryGetProperty("copies", out var c) && c.TryGetInt32(out var n) && n > 1)
            copies = Math.Min(n, MaxCopies);

        var printer = OrderPrinter.Create(
            printerId, printerName,
            payload.TryGetProperty("address", out var addr) && addr.ValueKind == JsonValueKind.String ? addr.GetString()! : "",
            "",
            payload.TryGetProperty("paper_columns", out var cols) && cols.ValueKind == JsonValueKind.Number && cols.TryGetInt32(out var pc) ? pc : TicketRenderer.Columns80mm,
            payload.TryGetProperty("media_type", out var media) && media.ValueKind == JsonValueKind.String ? media.GetString()! : "",
            copies);

        PrintTicket ticket;
        try
        {
            ticket = JsonSerializer.Deserialize<PrintTicket>(
                payload.GetProperty("ticket").GetRawText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("empty ticket");
        }
        catch
        {
            // A malformed ticket is acknowledged as failed right away.
            _ = SendAsync(new
            {
                type = "print_ack",
                payload = new { job_id = jobId, ok = false, code = "bad_payload" },
            });
            return;
        }

        // Stamped before the job waits on the print lock, so time spent queued behind other jobs
        // counts towards the stale limit.
        var arrived = DateTime.UtcNow;
        _ = Task.Run(async () =>
        {
            // Jobs print one at a time, in whatever order they get the lock.
            await _printLock.WaitAsync();
            PrintOutcome outcome;
            try
            {
                // Measured from arrival, not from when the print queue got to it.
                outcome = DateTime.UtcNow - arrived >= StaleTicketAfter
                    ? new PrintOutcome(false, "waited_too_long")
                    : await PrintSayingSoAsync(jobId, arrived,
                        () => handler(new AgentPrintJob(jobId, printerId, printerName,
                            printer.Address, printer.PaperColumns, printer.MediaType, copies, ticket)));
            }
            catch (Exception ex) { outcome = new PrintOutcome(false, Truncate(ex.Message)); }
            finally { _printLock.Release(); }

            // The ack is sent after the print lock is released, so the next queued job can start
            // while it goes out.
            await SendAsync(new
            {
                type = "print_ack",
                payload = new { job_id = jobId, ok = outcome.Ok, code = Truncate(outcome.Code ?? "") },
            });
        });
    }

    /// <summary>
    /// Runs the print, and tells the server while it runs.
    /// </summary>
    private static async Task<PrintOutcome> PrintSayingSoAsync(
        string jobId, DateTime arrived, Func<Task<PrintOutcome>> print)
    {
        using var done = new CancellationTokenSource();
        Task saying = SayStillPrintingAsync(jobId, arrived, done.Token);
        try
        {
            return await print();
        }
        finally
        {
            done.Cancel();
            // Awaiting the progress task here means no print_progress is sent after the caller
            // sends the ack.
            await saying;
        }
    }

    private static async Task SayStillPrintingAsync(string jobId, DateTime arrived, CancellationToken done)
    {
        // The first progress message is due 10s after arrival, not after printing starts: a job
        // that queued for 8s reports after about 2s. Later ones follow 10s after each send.
        var next = arrived + StillPrintingEvery;
        try
        {
            while (true)
            {
                TimeSpan wait = next - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, done);
                // Covers the case where no delay was awaited because the due time had already
                // passed.
                if (done.IsCancellationRequested) return;
                await SendAsync(new { type = "print_progress", payload = new { job_id = jobId } });
                next = DateTime.UtcNow + StillPrintingEvery;
            }
        }
        catch (OperationCanceledException) { }
    }

    public static void SendPrinterReachable(string printerId)
        => SendAsync(new { type = "printer_reachable", payload = new { printer_id = printerId ?? "" } });

    public static Task<bool> SendPrinterIdentity(string? printerId, string? mac, string? address)
        => SendAsync(new
        {
            type = "printer_identity",
            payload = new
            {
                printer_id = printerId ?? "",
                mac = mac ?? "",
                address = address ?? "",
            },
        });

    private static string Truncate(string s) => s.Length <= 60 ? s
        // Never cut between a surrogate pair - an unpaired surrogate is not valid
        // UTF-8.
        : char.IsHighSurrogate(s[59]) ? s[..59] : s[..60];

    // ---------------------------------------------------------------
    // Order notifications - debounced to one call per ~300ms of order
    // activity.
    // ---------------------------------------------------------------
    private static readonly HashSet<string> _changedOrderIds = new();
    /// <summary>
    /// The flag is put back to 0 after the snapshot, so the next change schedules a fresh timer.
    /// </summary>
    private static int _ordersNotifyScheduled; // 0/1 via Interlocked.CompareExchange - only one timer pending at a time

    private static void NoteOrderChanged(string orderId)
    {
        lock (_changedOrderIds) _changedOrderIds.Add(orderId);
        // Exactly one pending timer at a time, so a steady stream of events
        // cannot keep postponing the notification.
        if (Interlocked.CompareExchange(ref _ordersNotifyScheduled, 1, 0) != 0) return;

        Task.Delay(OrdersNotifyDelay).ContinueWith(_ =>
        {
            // Everything that arrived in that window, not the first of them.
            IReadOnlyCollection<string> all;
            lock (_changedOrderIds)
            {
                // Handlers get a copy, so changes noted while they run go into the next batch.
                all = new List<string>(_changedOrderIds);
                _changedOrderIds.Clear();
                // Put back inside the lock, so an id added after the copy always finds it at 0
                // and schedules the next timer.
                Interlocked.Exchange(ref _ordersNotifyScheduled, 0);
            }
            RaiseAll(OnOrdersChanged, all);
        });
    }

    internal static void HandleMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl))
                return;
            // A type that is not a string throws here; the outer catch then drops the whole
            // message.
            string type = typeEl.GetString()!;

            if (type == "print_ticket")
            {
                if (root.TryGetProperty("payload", out var printPayload))
                    HandlePrintJob(printPayload);
                return;
            }

            if (type == "printer_config")
            {
                if (root.TryGetProperty("payload", out var cfgPayload)
                    && cfgPayload.ValueKind == JsonValueKind.Object
                    && cfgPayload.TryGetProperty("printers", out var printers))
                    OrderPrinters.Replace(OrderPrinters.Parse(printers));
                return;
            }

            if (type == "printers_changed") { RaiseAll(OnPrintersChanged); return; }
            if (type == "print_jobs_changed") { RaiseAll(OnPrintJobsChanged); return; }

            if (type == "menu_sold_out_changed")
            {
                if (root.TryGetProperty("payload", out var pl)
                    && pl.ValueKind == JsonValueKind.Object
                    && pl.TryGetProperty("items", out var items)
                    && items.ValueKind == JsonValueKind.Array)
                {
                    // Lenient on the entries themselves: one bad row must not
                    // discard the rest.
                    var changes = new List<SoldOutChange>();
                    foreach (var item in items.EnumerateArray())
                    {
                        if (!item.TryGetProperty("id", out var idEl)) continue;
                        var id = idEl.GetString();
                        if (id is null || id.Length == 0) continue;
                        // Only a literal true counts; a missing or non-boolean value means not
                        // sold out.
                        bool soldOut = item.TryGetProperty("sold_out", out var soEl)
                            && soEl.ValueKind == JsonValueKind.True;
                        // A missing or unparseable time gives null; a parsed one is converted to
                        // UTC.
                        DateTime? until = item.TryGetProperty("sold_out_until", out var untilEl)
                            && untilEl.ValueKind == JsonValueKind.String
                            && untilEl.TryGetDateTimeOffset(out var u)
                                ? u.UtcDateTime : null;
                        bool rest = item.TryGetProperty("sold_out_rest_of_day", out var restEl)
                            && restEl.ValueKind == JsonValueKind.True;
                        changes.Add(new SoldOutChange
                        { id = id, sold_out = soldOut, sold_out_until = until, sold_out_rest_of_day = rest });
                    }
                    // A batch in which every row was skipped raises nothing.
                    if (changes.Count > 0)
                        RaiseAll(OnMenuSoldOutChanged, changes.AsReadOnly());
                }
                return;
            }

            if (type == "takeaway_pause_changed" || type == "takeaway_busy_changed")
            {
                if (!root.TryGetProperty("payload", out var pausePayload)
                    || pausePayload.ValueKind != JsonValueKind.Object) return;
                if (type == "takeaway_pause_changed")
                    RaiseAll(OnTakeawayPauseChanged,
                        JsonSerializer.Deserialize<TakeawayPause>(pausePayload) ?? new TakeawayPause());
                else
                    RaiseAll(OnTakeawayBusyChanged,
                        JsonSerializer.Deserialize<TakeawayBusy>(pausePayload) ?? new TakeawayBusy());
                return;
            }

            if (type == "pickup_times_changed")
            {
                if (!root.TryGetProperty("payload", out var timesPayload)
                    || timesPayload.ValueKind != JsonValueKind.Object) return;
                // Handlers are raised only when the payload deserialises to a value.
                if (JsonSerializer.Deserialize<PickupTimesInfo>(timesPayload) is { } parsed)
                    RaiseAll(OnPickupTimesChanged, parsed);
                return;
            }

            if (type == "opening_changed")
            {
                if (root.TryGetProperty("payload", out var openPayload)
                    && openPayload.ValueKind == JsonValueKind.Object
                    && JsonSerializer.Deserialize<OpeningState>(openPayload) is { } parsed)
                    RaiseAll(OnOpeningChanged, parsed);
                return;
            }

            if (type != "new_order" && type != "order_updated" && type != "order_item_updated") return;
            if (!root.TryGetProperty("payload", out var payload)) return;

            // A burst carries order_ids (plural); a single change carries order_id.
            var burstIds = new List<string>();
            // When both are present, order_ids wins and order_id is ignored.
            if (payload.TryGetProperty("order_ids", out var idsEl) && idsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in idsEl.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String) continue;
                    var s = item.GetString();
                    if (s is not null && s.Length > 0) burstIds.Add(s);
                }
            }
            else if (payload.TryGetProperty("order_id", out var oidEl))
            {
                // A non-string order_id throws and the message is dropped by the outer catch.
                var s = oidEl.GetString();
                if (s is not null && s.Length > 0) burstIds.Add(s);
            }
            if (burstIds.Count == 0) return;

            foreach (var id in burstIds)
                NoteOrderChanged(id);
        }
        catch { }
    }

    /// <summary>
    /// One per connection attempt. OpenedAt stays null until the handshake succeeds.
    /// </summary>
    private sealed class ConnectionSpan
    {
        public DateTime? OpenedAt;
        public bool Refused;

        public TimeSpan Lasted => OpenedAt is { } opened ? DateTime.UtcNow - opened : TimeSpan.Zero;
    }
}
