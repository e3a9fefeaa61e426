// Stand-in for the kitchen and receipt printers: raw TCP listeners on 127.0.0.x that keep
// accepting, read each connection to its end, save its bytes as one file, and answer nothing.
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace StubServer;

public sealed class PrinterFarm(string folder) : IAsyncDisposable
{
    readonly Dictionary<string, (TcpListener Listener, CancellationTokenSource Stop, Task Loop)> _on = new();
    int _seq;

    public string Folder => folder;

    // "127.0.0.x[:port]" (port 9100 when left out). Only loopback addresses are listened on.
    public static IPEndPoint? Parse(string address)
    {
        var parts = address.Trim().Split(':');
        if (!IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || !IPAddress.IsLoopback(ip)) return null;
        int port = 9100;
        if (parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out port)) return null;
        return new IPEndPoint(ip, port);
    }

    // False when the address is not loopback or is taken (another stand-in may already listen there).
    public bool Start(string address)
    {
        var ep = Parse(address);
        if (ep == null) return false;
        var key = ep.ToString();
        lock (_on)
        {
            if (_on.ContainsKey(key)) return true;
            var l = new TcpListener(ep);
            try { l.Start(); }
            catch (SocketException e)
            {
                Console.Error.WriteLine($"stub printer {key}: {e.Message}");
                return false;
            }
            Directory.CreateDirectory(folder);
            var stop = new CancellationTokenSource();
            _on[key] = (l, stop, Accept(l, ep, stop.Token));
            return true;
        }
    }

    public async Task StopAsync(string address)
    {
        var ep = Parse(address);
        if (ep == null) return;
        (TcpListener Listener, CancellationTokenSource Stop, Task Loop) on;
        lock (_on)
        {
            if (!_on.Remove(ep.ToString(), out on)) return;
        }
        on.Stop.Cancel();
        on.Listener.Stop();
        try { await on.Loop; } catch { }
    }

    async Task Accept(TcpListener l, IPEndPoint ep, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            try { c = await l.AcceptTcpClientAsync(ct); }
            catch { return; }
            _ = Keep(c, ep);
        }
    }

    // A connect with no bytes (a reachability probe) leaves no file. The file appears whole:
    // written beside, then renamed.
    async Task Keep(TcpClient c, IPEndPoint ep)
    {
        using (c)
        {
            var bytes = new MemoryStream();
            try { await c.GetStream().CopyToAsync(bytes); } catch { }
            if (bytes.Length == 0) return;
            var name = $"{ep.Address}_{ep.Port}_{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}_{Interlocked.Increment(ref _seq):D4}.bin";
            var path = Path.Combine(folder, name);
            await File.WriteAllBytesAsync(path + ".part", bytes.ToArray());
            File.Move(path + ".part", path);
        }
    }

    public async ValueTask DisposeAsync()
    {
        List<string> keys;
        lock (_on) keys = _on.Keys.ToList();
        foreach (var k in keys) await StopAsync(k);
    }
}
