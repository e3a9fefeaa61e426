// Stand-in for the backend server's live feed (/ws): pushes the restaurant's events, sends
// print_ticket to print agents and records what the agents send back. Not the real server.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace StubServer;

public sealed class Hub(StubState st)
{
    sealed record Outgoing(string? Text, int CloseCode = 0, string Reason = "");

    sealed class Client
    {
        public required WebSocket Ws;
        public bool Agent;
        public string Label = "";
        public readonly Channel<Outgoing> Out = Channel.CreateUnbounded<Outgoing>();
    }

    readonly List<Client> _clients = new();

    public bool AnyAgent { get { lock (_clients) return _clients.Any(c => c.Agent); } }
    public List<string> AgentLabels() { lock (_clients) return _clients.Where(c => c.Agent).Select(c => c.Label).Distinct().ToList(); }

    static string Frame(string type, object? payload) =>
        JsonSerializer.Serialize(new { type, payload }, Api.Json);

    // Sends only queue, so callers may hold the state lock.
    public void Broadcast(string type, object? payload) => Send(c => true, type, payload);
    public void ToAgents(string type, object? payload) => Send(c => c.Agent, type, payload);
    public void ToNewestAgent(string type, object? payload)
    {
        Client? c;
        lock (_clients) c = _clients.LastOrDefault(x => x.Agent);
        c?.Out.Writer.TryWrite(new Outgoing(Frame(type, payload)));
    }

    void Send(Func<Client, bool> to, string type, object? payload)
    {
        var text = Frame(type, payload);
        lock (_clients)
            foreach (var c in _clients.Where(to)) c.Out.Writer.TryWrite(new Outgoing(text));
    }

    // The close that tells the client its restaurant's service has stopped.
    public void CloseAll(int code, string reason)
    {
        lock (_clients)
            foreach (var c in _clients) c.Out.Writer.TryWrite(new Outgoing(null, code, reason));
    }

    public async Task Run(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var q = ctx.Request.Query;
        bool allowed;
        lock (st.Gate)
            allowed = st.Sessions.TryGetValue(q["token"].ToString(), out var s) && s.ClosedWhy == null
                && q["restaurant_id"].ToString() == st.R.id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Refused before the upgrade, so the client sees the HTTP status.
        if (!allowed) { ctx.Response.StatusCode = 401; return; }

        var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var c = new Client { Ws = ws, Agent = q["print_agent"] == "1", Label = q["device_label"].ToString() };
        lock (_clients) _clients.Add(c);
        if (c.Agent)
            lock (st.Gate)
            {
                c.Out.Writer.TryWrite(new Outgoing(Frame("printer_config", st.PrinterConfig())));
                Broadcast("printers_changed", null);
            }
        var pump = Pump(c);
        try { await Receive(c); }
        finally
        {
            lock (_clients) _clients.Remove(c);
            c.Out.Writer.TryComplete();
            await pump;
            if (c.Agent) Broadcast("printers_changed", null);
        }
    }

    static async Task Pump(Client c)
    {
        try
        {
            await foreach (var m in c.Out.Reader.ReadAllAsync())
            {
                if (m.Text is null)
                {
                    await c.Ws.CloseOutputAsync((WebSocketCloseStatus)m.CloseCode, m.Reason, CancellationToken.None);
                    return;
                }
                await c.Ws.SendAsync(Encoding.UTF8.GetBytes(m.Text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        catch { }
    }

    async Task Receive(Client c)
    {
        var buf = new byte[16384];
        var msg = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await c.Ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    if (c.Ws.State == WebSocketState.CloseReceived)
                        c.Out.Writer.TryWrite(new Outgoing(null, (int)WebSocketCloseStatus.NormalClosure));
                    return;
                }
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                Handle(Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length));
                msg.SetLength(0);
            }
        }
        catch { }
    }

    // print_ack, print_progress, printer_reachable, printer_identity: all recorded; acks move
    // print_status, identities update the printer row.
    void Handle(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var type = doc.RootElement.GetProperty("type").GetString() ?? "";
            var p = doc.RootElement.TryGetProperty("payload", out var pl) ? pl.Clone() : default;
            lock (st.Gate)
            {
                st.AgentMessages.Add(new { type, payload = p, at = StubState.Now() });
                if (type == "print_ack")
                    st.OnAck(Api.Str(p, "job_id"), p.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True, Api.Str(p, "code"));
                else if (type == "printer_identity" && st.Printers.FirstOrDefault(x => x.id == Api.Str(p, "printer_id")) is { } printer)
                {
                    if (Api.Str(p, "mac") != "") printer.mac = Api.Str(p, "mac");
                    if (Api.Str(p, "address") != "") printer.address = Api.Str(p, "address");
                    st.PrintersChanged();
                }
            }
        }
        catch { }
    }
}
