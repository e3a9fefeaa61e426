using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ManagerDesktop.Services;

/// <summary>
/// Finds printers this computer can send to, and what to say about each one.
///
/// <see cref="Installed"/> lists the printers the operating system has and whether each will
/// take raw bytes. <see cref="ScanNetworkAsync"/> lists what answers on the printer port
/// around this computer, or on the network the setting PRINTER_SCAN_NETWORK names when it is set.
/// </summary>
public static class PrinterScanner
{
    /// <summary>
    /// What the operating system has installed that accepts raw bytes. Printers that don't
    /// accept raw bytes are handed back separately, so they can be shown as such.
    /// </summary>
    public static List<Found> Installed(out List<string> leftOut)
    {
        var accepted = new List<Found>();
        leftOut = new List<string>();
        foreach (var name in LocalPrinters.List())
        {
            if (LocalPrinters.AcceptsRaw(name))
                accepted.Add(new("os", name, $"{name} — installed on this computer"));
            else
                leftOut.Add(name);
        }
        return accepted;
    }

    /// <summary>
    /// What is listening on port 9100 on the network PRINTER_SCAN_NETWORK names, when it is set
    /// and parses; otherwise around this computer.
    /// </summary>
    public static async Task<List<Found>> ScanNetworkAsync(CancellationToken ct = default)
    {
        // Port 9100 is the usual raw printing port.
        var subnets = NamedSubnet() ?? LocalSubnets();
        // Distinct removes the repeats when two adapters sit on the same subnet.
        var hosts = subnets.SelectMany(s => HostsAround(s.address, s.mask)).Distinct().ToList();
        var open = await OpenOn(hosts, NetworkPrinter.DefaultPort, ProbeTimeout, ct);
        return open.Select(h => new Found("network", h, $"{h} — network printer")).ToList();
    }

    /// <summary>A slow wifi printer can take this long to answer and still be there.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// The IPv4 networks this computer is on, with their masks.
    ///
    /// Addresses that aren't on a network aren't scanned: loopback, link-local and tunnels.
    /// 169.254.x.x in particular is the address a failed DHCP hands out.
    /// </summary>
    private static List<(IPAddress address, IPAddress mask)> LocalSubnets()
    {
        // Adapters with an IPv4 gateway are preferred. The others are used only when no
        // adapter has a gateway.
        var preferred = new List<(IPAddress, IPAddress)>();
        var fallback = new List<(IPAddress, IPAddress)>();
        NetworkInterface[] interfaces;
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
        catch { return preferred; }
        foreach (var nic in interfaces)
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            IPInterfaceProperties props;
            try { props = nic.GetIPProperties(); } catch { continue; }
            var routes = HasIpv4Gateway(props);
            foreach (var info in props.UnicastAddresses)
            {
                var ip = info.Address;
                if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(ip)) continue;
                var b = ip.GetAddressBytes();
                if (b[0] == 169 && b[1] == 254) continue;          // APIPA
                IPAddress mask;
                try { mask = info.IPv4Mask; } catch { mask = null!; }
                // A missing or zero mask is taken as a /24.
                if (mask == null || mask.Equals(IPAddress.Any)) mask = IPAddress.Parse("255.255.255.0");
                (routes ? preferred : fallback).Add((ip, mask));
            }
        }
        // The fallback adapters are used only when no adapter at all has a gateway.
        return preferred.Count > 0 ? preferred : fallback;
    }

    /// <summary>
    /// True when this adapter has an IPv4 gateway. An adapter can be "Up" with an address on
    /// it and still reach nothing, so <see cref="LocalSubnets"/> prefers adapters with one.
    ///
    /// Falls back to true when the OS won't say.
    /// </summary>
    private static bool HasIpv4Gateway(IPInterfaceProperties props)
    {
        try
        {
            return props.GatewayAddresses.Any(g =>
                g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
        }
        catch { return true; }
    }

    /// <summary>
    /// The network named by the setting PRINTER_SCAN_NETWORK, in CIDR form such as
    /// "127.0.0.0/24"; null when it is not set or does not parse as an IPv4 network.
    /// </summary>
    private static List<(IPAddress address, IPAddress mask)>? NamedSubnet()
    {
        if (!IPNetwork.TryParse(Environment.GetEnvironmentVariable("PRINTER_SCAN_NETWORK") ?? "", out var net)
            || net.BaseAddress.AddressFamily != AddressFamily.InterNetwork)
            return null;
        var mask = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(mask, net.PrefixLength == 0 ? 0 : uint.MaxValue << (32 - net.PrefixLength));
        return [(net.BaseAddress, new IPAddress(mask))];
    }

    /// <summary>
    /// Every other host address on <paramref name="address"/>'s subnet. Subnets are taken as
    /// at most a /24.
    /// </summary>
    public static List<string> HostsAround(IPAddress address, IPAddress mask)
    {
        var list = new List<string>();
        if (address.AddressFamily != AddressFamily.InterNetwork) return list;
        var ip = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
        // Anything bigger than a /24 would be thousands of addresses to ask, so only the
        // /24 around us is looked at.
        var bits = Math.Max(BitCount(BinaryPrimitives.ReadUInt32BigEndian(mask.GetAddressBytes())), 24);
        // A /31 or /32 has no host range here, so nothing is returned.
        if (bits >= 31) return list;
        var m = uint.MaxValue << (32 - bits);
        var network = ip & m;
        var broadcast = network | ~m;
        for (uint h = network + 1; h < broadcast; h++)
        {
            // This computer's own address is left out.
            if (h == ip) continue;
            var bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, h);
            list.Add(new IPAddress(bytes).ToString());
        }
        return list;
    }

    private static int BitCount(uint v)
    {
        var n = 0;
        for (; v != 0; v &= v - 1) n++;
        return n;
    }

    /// <summary>
    /// Which of these hosts have the port open, checked in parallel.
    ///
    /// The hosts are checked in parallel because one at a time is too slow. A sleeping printer
    /// answers after about a second, so 60 hosts at a second each would take a minute.
    /// </summary>
    public static async Task<List<string>> OpenOn(IEnumerable<string> hosts, int port, TimeSpan timeout, CancellationToken ct = default)
    {
        var open = new ConcurrentBag<string>();
        // Bounded rather than all at once, so a whole subnet isn't opened in one go.
        using var gate = new SemaphoreSlim(MaxParallel);
        await Task.WhenAll(hosts.Select(async host =>
        {
            // A cancel while waiting for a slot throws out of OpenOn rather than returning a
            // partial list.
            await gate.WaitAsync(ct);
            // The slot is released even when the probe throws.
            try { if (await Answers(host, port, timeout, ct)) open.Add(host); }
            finally { gate.Release(); }
        }).ToList());
        // Sorted as addresses, not strings, so .10 comes after .9 and not after .1.
        return open.OrderBy(SortKey).ToList();
    }

    /// <summary>
    /// A full /24 of 253 hosts at the 700 ms timeout takes four batches of 64, about 2.8 s at
    /// worst.
    /// </summary>
    private const int MaxParallel = 64;

    private static async Task<bool> Answers(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        using var client = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout and the caller's token share one source, and either one cancels the connect.
        cts.CancelAfter(timeout);
        // A refusal, a timeout or a cancel all count as not answering.
        try { await client.ConnectAsync(host, port, cts.Token); return true; }
        catch { return false; }
    }

    /// <summary>Numeric order of an address, so "192.168.1.10" sorts after "192.168.1.9".</summary>
    private static ulong SortKey(string host)
    {
        if (!IPAddress.TryParse(host, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return ulong.MaxValue;
        return BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());
    }

    /// <param name="Transport">"os" or "network"</param>
    /// <param name="Target">what <see cref="RawPrinting.CanReachAsync"/> is given</param>
    /// <param name="Label">shown in the list, using the operating system's own name where there is one</param>
    public sealed record Found(string Transport, string Target, string Label);
}
