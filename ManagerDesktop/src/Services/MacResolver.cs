using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;

namespace ManagerDesktop.Services;

/// <summary>
/// Resolves a printer's MAC address from this host's own ARP cache, for when the
/// Worker could not supply one.
///
/// Scope, on purpose:
///   • IPv4 only — a hostname is looked up in DNS and the first IPv4 answer is used.
///   • Windows (SendARP) and macOS (`/usr/sbin/arp`) only; elsewhere the result is `""`.
///
/// Failure modes (each one returns `""` and is silent by design — the caller
/// treats empty as "still unknown"):
///   • Not Windows or macOS.
///   • Address isn't a literal IPv4 and doesn't DNS-resolve to one.
///   • SendARP returns non-zero.
///   • `/usr/sbin/arp` missing, too slow, or emits a row we can't parse.
///   • Anything throws — wrapping try/catch is the outer guarantee so a lookup
///     failure can never propagate into a caller's startup path.
/// </summary>
public static class MacResolver
{
    /// <summary>How long one DNS or arp lookup may take.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint physicalAddrLen);

    /// <summary>True only on the two platforms the resolver actually supports.</summary>
    public static bool Supported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>
    /// Best-effort MAC resolution for one "host[:port]" endpoint. Returns `""`
    /// on any failure — never throws — so the caller can treat the result as
    /// "still unknown" and keep whatever the Worker already gave.
    /// </summary>
    public static async Task<string> ResolveAsync(string printerAddress)
    {
        try
        {
            var ip = await ResolveIPv4Async(printerAddress);
            if (ip == null) return "";
            if (OperatingSystem.IsWindows())
                return await Task.Run(() => WindowsMac(ip));
            if (OperatingSystem.IsMacOS())
                return await MacOsMac(ip);
        }
        catch
        {
            // Fall through to "" — silent by design; the caller handles "still unknown".
        }
        return "";
    }

    /// <summary>
    /// Parses the host half of an "host[:port]" endpoint and returns an IPv4,
    /// asking DNS when the host is a name. Returns `null` for IPv6, unresolvable
    /// names, garbage, or an empty string. Never throws.
    /// </summary>
    private static async Task<IPAddress?> ResolveIPv4Async(string printerAddress)
    {
        var host = NetworkPrinter.ParseAddress(printerAddress ?? "").Host;
        if (string.IsNullOrWhiteSpace(host)) return null;

        // Literal first: a real IPv4 literal doesn't need DNS.
        if (IPAddress.TryParse(host, out var literal))
            return literal.AddressFamily == AddressFamily.InterNetwork ? literal : null;

        // Otherwise let DNS hand back whichever records it has and take the
        // first IPv4 — IPv6 printers are out of scope.
        try
        {
            using var cts = new CancellationTokenSource(Timeout);
            var addrs = await Dns.GetHostAddressesAsync(host, cts.Token);
            return addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        catch
        {
            // Unresolvable hostname, DNS timeout, etc. Outer code handles this
            // as "can't resolve".
            return null;
        }
    }

    // ---- platform fast-paths ---------------------------------------------

    /// <summary>
    /// Windows: `SendARP` fills in a 6-byte hardware address. A non-zero result
    /// or a length other than 6 gives the empty string the caller knows how to
    /// handle.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string WindowsMac(IPAddress ip)
    {
        var macAddr = new byte[6];
        uint buffLen = (uint)macAddr.Length;
        // BitConverter takes the four address bytes as they sit in memory, so the uint keeps
        // network byte order on any host, which is the layout SendARP reads.
        if (SendARP(BitConverter.ToUInt32(ip.GetAddressBytes(), 0), 0, macAddr, ref buffLen) != 0)
            return "";
        // Any other returned length is rejected rather than padded or truncated.
        if (buffLen != (uint)macAddr.Length)
            return "";
        return Format(macAddr);
    }

    /// <summary>
    /// Maps a known IPv4 to a MAC via `/usr/sbin/arp -n &lt;ip&gt;`. The read and
    /// the wait share one timeout; a process that overruns it is killed.
    /// </summary>
    [SupportedOSPlatform("macos")]
    private static async Task<string> MacOsMac(IPAddress ip)
    {
        // `-n` keeps arp from doing a reverse DNS lookup; the IP goes last.
        var psi = new ProcessStartInfo("/usr/sbin/arp")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each value as its own argument, so nothing needs quoting.
        psi.ArgumentList.Add("-n");
        psi.ArgumentList.Add(ip.ToString());

        using var proc = Process.Start(psi);
        if (proc == null) return "";
        using var cts = new CancellationTokenSource(Timeout);
        string output;
        try
        {
            // The output is read to the end before the wait, so a full pipe cannot stop arp from
            // exiting. Both calls share cts, so the two seconds cover the read and the wait
            // together.
            output = await proc.StandardOutput.ReadToEndAsync(cts.Token);
            await proc.WaitForExitAsync(cts.Token);
        }
        catch
        {
            // Timeout or stuck arp process — kill it rather than leave it running.
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            return "";
        }

        // The macOS BSD `arp -n 1.2.3.4` output format:
        //
        //   ? (1.2.3.4) at aa:bb:cc:dd:ee:ff on en0 ifscope [ethernet]
        return ParseArpOutput(output);
    }

    /// <summary>
    /// Pure parser for BSD-style `arp -n &lt;ip&gt;` output. Scans for the
    /// " at " literal the macOS arp tool always emits after the match
    /// parenthesis, takes the next whitespace-separated token, and runs it
    /// through <see cref="Normalise"/> — entries that aren't valid hex of
    /// the right width (e.g. <c>(incomplete)</c>) are dropped to <c>""</c>
    /// by the normalisation gate.
    /// </summary>
    internal static string ParseArpOutput(string output)
    {
        foreach (var line in (output ?? "").Split('\n'))
        {
            int at = line.IndexOf(" at ", StringComparison.Ordinal);
            if (at < 0) continue;
            // Adding 4 skips " at " itself. The next token is the address or a marker such as
            // "(incomplete)", which Normalise turns into "", so the loop moves on to the next
            // line.
            var token = Normalise(line[(at + 4)..].TrimStart().Split(' ', '\t').FirstOrDefault() ?? "");
            if (token.Length > 0) return token;
        }
        return "";
    }

    /// <summary>Formats a raw 6-byte ARP MAC in the canonical uppercase colon-separated form.</summary>
    private static string Format(byte[] mac) =>
        string.Join(":", mac.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Normalises a MAC string to the canonical 17-char uppercase-with-colons
    /// form. Accepts any of the four common textual encodings:
    ///
    ///   • 6 colon-separated octets ("a1:b2:c3:d4:e5:f6")
    ///   • 6 dash-separated octets  ("a1-b2-c3-d4-e5-f6")
    ///   • 3 dot-separated groups of 4 hex chars (Cisco dotted: "a1b2.c3d4.e5f6")
    ///   • Bare 12-hex-char string
    ///
    /// Zero MAC ("00:00:00:00:00:00") is a valid parse but returns "" — a
    /// printer with all-zero MAC is treated as unknown.
    /// </summary>
    public static string Normalise(string mac)
    {
        var s = (mac ?? "").Trim();
        if (s.Length == 0) return "";

        // Canonical 1-, 3-, and 6-group delimiter shapes. Anything else is
        // rejected outright so the lookup can never accidentally interpret
        // a mid-length colon-delimited string ("01:02:03:04") as valid.
        var groups = s.Split(':', '-', '.');
        string hex;
        if (groups.Length == 1)
            hex = s;                                                              // bare 12-hex form
        else if (groups.Length == 6)
        {
            var sb = new StringBuilder(12);
            foreach (var g in groups)
            {
                // Single-digit octets are padded, so "a1:b2:c3:d4:e5:7" becomes
                // "A1:B2:C3:D4:E5:07".
                if (g.Length > 2 || g.Length == 0) return "";
                if (g.Length == 1) sb.Append('0');                              // left-pad 7b
                sb.Append(g);
            }
            hex = sb.ToString();
        }
        else if (groups.Length == 3)
            hex = string.Concat(groups);                                          // 3-group dotted, e.g. "a1b2.c3d4.e5f6"
        else
            return "";                                                           // mid-length — reject

        // This also rejects bare strings of any other length, such as an 8-character one.
        if (hex.Length != 12) return "";
        if (!hex.All(Uri.IsHexDigit)) return "";

        hex = hex.ToUpperInvariant();
        if (hex == "000000000000") return "";      // all-zero — treated as unknown
        var formatted = new StringBuilder(17);
        // A colon goes before every pair after the first: "A1B2C3D4E5F6" becomes
        // "A1:B2:C3:D4:E5:F6".
        for (int i = 0; i < 12; i += 2)
        {
            if (i > 0) formatted.Append(':');
            formatted.Append(hex, i, 2);
        }
        return formatted.ToString();
    }
}
