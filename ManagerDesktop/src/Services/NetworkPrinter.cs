using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ManagerDesktop.Services;

/// <summary>
/// Puts bytes on a printer's raw port (9100 – "AppSocket") so a ticket lands on the named
/// printer without going through Windows' print queue.
/// </summary>
public static class NetworkPrinter
{
    /// <summary>The port AppSocket printers listen on. Also the fallback when an address
    /// carries no colon.</summary>
    public const int DefaultPort = 9100;

    /// <summary>Time to wait for a printer that isn't on the network to refuse, rather than
    /// sitting on the default connect timeout.</summary>
    private const int ConnectTimeoutMs = 8000;

    /// <summary>Time to wait for each buffer piece to be written. A printer that has paper out
    /// or its cover open can still accept the connection, and without this bound the writes
    /// could hang the push.</summary>
    private const int WriteTimeoutMs = 8000;

    /// <summary>How much to hand the TCP stack per call, so the write timeout above bounds
    /// each 4KB piece rather than one unbounded write.</summary>
    private const int PieceBytes = 4096;

    /// <summary>Connect timeout for a reachability probe. Shorter than
    /// <see cref="ConnectTimeoutMs"/>, so a printer that isn't there does not hold the caller up.</summary>
    private const int ProbeTimeoutMs = 3000;

    /// <summary>
    /// Open the printer and push the bytes, then let <c>using</c> close it so the job goes
    /// out. Any error — bad address, printer off, timeout — throws, because the caller has
    /// to be able to tell a ticket that printed from one that did not.
    /// </summary>
    public static async Task SendRawAsync(string host, int port, byte[] data)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException("No printer address set for this device.");
        // Checked here so a bad port gives the same exception type as the other setup errors.
        if (port <= 0 || port > 65535)
            throw new InvalidOperationException($"Port {port} is not a valid printer port.");

        // NoDelay sends each piece at once instead of holding small writes back to coalesce them.
        using var client = new TcpClient { NoDelay = true };

        // This token is only passed to the connect, so its 8 seconds bound connecting alone.
        using (var cts = new CancellationTokenSource(ConnectTimeoutMs))
        {
            try { await client.ConnectAsync(host, port, cts.Token); }
            catch (OperationCanceledException)
            {
                throw new TimeoutException(
                    $"No answer from {host}:{port} within {ConnectTimeoutMs / 1000} seconds. " +
                    "Check the printer is on and on the same Wi-Fi as this device.");
            }
            catch (SocketException ex)
            {
                throw new InvalidOperationException($"Cannot reach {host}:{port} — {ex.SocketErrorCode}.");
            }

            NetworkStream stream = client.GetStream();

            // Push the bytes in bounded pieces, each under its own write timeout.
            for (int offset = 0; offset < data.Length; offset += PieceBytes)
            {
                // Each piece is at most 4096 bytes, so 10,000 bytes go out as 4096, 4096 and 1808.
                // Empty data writes nothing and only half-closes.
                var piece = data.AsMemory(offset, Math.Min(PieceBytes, data.Length - offset));
                // A fresh token per piece, so the 8-second limit applies to each piece rather than
                // to the whole ticket.
                using var writeCts = new CancellationTokenSource(WriteTimeoutMs);
                // Only errors raised after this piece's token fired become a timeout, since
                // cancelling a socket write can surface as IOException. Any other write error
                // propagates unchanged.
                try { await stream.WriteAsync(piece, writeCts.Token); }
                catch (Exception ex) when (writeCts.IsCancellationRequested
                    && (ex is OperationCanceledException || ex is IOException))
                {
                    throw new TimeoutException(
                        $"{host}:{port} stopped taking the ticket for {WriteTimeoutMs / 1000} seconds. " +
                        "Check the printer has paper and its cover is closed.");
                }
            }

            // Half-close so the printer sees a clean end to the job, then give it a beat
            // before the handle goes away.
            try { client.Client.Shutdown(SocketShutdown.Send); await Task.Delay(150); }
            catch { }
        }
    }

    /// <summary>
    /// Whether a printer answers on its raw port at all.
    ///
    /// Probed over TCP rather than by pinging, because the question is "will a job sent
    /// to this address reach a printer", which is exactly what <see cref="SendRawAsync"/>
    /// does. The connection is closed without sending anything.
    /// </summary>
    public static async Task CanReachAsync(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException("No printer address set for this device.");

        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(ProbeTimeoutMs);
        try
        {
            // Nothing is returned: a reachable printer is signalled by not throwing.
            await client.ConnectAsync(host, port, cts.Token);
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutException(
                $"No answer from {host}:{port}. Check the printer is on and on the same Wi-Fi as this device.");
        }
        catch (SocketException ex)
        {
            throw new InvalidOperationException($"Cannot reach {host}:{port} — {ex.SocketErrorCode}.");
        }
    }

    /// <summary>
    /// Splits the printer column's free text — an IP, or an IP with a port — into the
    /// SendRawAsync arguments, defaulting to 9100 when no port is given.
    ///
    /// The port is only taken when the text is exactly host:number, so an address that
    /// ends in "]" (or whose tail is not a valid port) is left alone rather than having
    /// its last group chopped off as if it were a port.
    /// </summary>
    public static (string Host, int Port) ParseAddress(string? address)
    {
        string text = (address ?? "").Trim();
        // An empty host here makes SendRawAsync and CanReachAsync throw their no-address error.
        if (text.Length == 0) return ("", DefaultPort);

        int colon = text.LastIndexOf(':');
        // colon > 0 rules out ":9100" with no host, the next test rules out a trailing colon, the
        // "]" test keeps a bracketed address such as "[fe80::1]" whole, and the last keeps an
        // unbracketed IPv6 address such as "fe80::1" whole.
        if (colon > 0 && colon < text.Length - 1 && !text.EndsWith("]", StringComparison.Ordinal)
            && (text.IndexOf(':') == colon || text[colon - 1] == ']'))
        {
            string host = text[..colon].Trim();
            // A tail that is not a number, overflows int or lies outside 1–65535 falls through, so
            // "host:70000" is kept whole with port 9100.
            if (int.TryParse(text[(colon + 1)..].Trim(), out int port) && port is > 0 and <= 65535)
                return (host, port);
        }

        return (text, DefaultPort);
    }
}
