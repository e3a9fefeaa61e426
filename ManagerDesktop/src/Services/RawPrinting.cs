using System;
using System.Threading.Tasks;

namespace ManagerDesktop.Services;

/// <summary>
/// Sends receipt bytes to a printer, over whichever transport the printer was configured for.
/// The transport picks the method — there is no heuristic.
///
/// <b>network</b> writes to a raw TCP socket, almost always port 9100.
///
/// <b>os</b> hands the data to a printer installed on this computer, whether it comes
/// through USB, Bluetooth or anywhere else.
/// </summary>
public static class RawPrinting
{
    /// <summary>The recognised transports.</summary>
    public static readonly string[] Transports = { "os", "network" };

    /// <summary>
    /// What a printer is given when none has been said: "os".
    /// </summary>
    public static string DefaultTransport => "os";

    /// <summary>
    /// Whether a printer, over its own transport and destination, will take a job right now,
    /// with a one-line reason when it will not.
    ///
    /// <b>network</b> opens a connection to the printer's address.
    ///
    /// <b>os</b> checks that the printer is still installed, that it accepts raw data, and
    /// whether the system reports a reason it cannot print.
    /// </summary>
    public static async Task<(bool ok, string detail)> CanReachAsync(string transport, string target)
    {
        try
        {
            switch (transport)
            {
                case "network":
                    // An empty host after parsing means no address is configured, so nothing is
                    // dialled.
                    var (host, port) = NetworkPrinter.ParseAddress(target);
                    if (string.IsNullOrWhiteSpace(host))
                        return (false, "No printer address set.");
                    // The result is not read; reaching the next line counts as reachable, and any
                    // failure must arrive as an exception, handled by the catch below.
                    await NetworkPrinter.CanReachAsync(host, port);
                    return (true, "");

                case "os":
                    if (string.IsNullOrWhiteSpace(target))
                        return (false, "No printer selected.");
                    // The checks run in order, and each assumes the earlier ones passed:
                    // installed, then accepts raw data, then no reported fault.
                    if (!LocalPrinters.List().Contains(target))
                        return (false, "“" + target + "” is no longer installed on this computer.");
                    if (!LocalPrinters.AcceptsRaw(target))
                        return (false, LocalPrinters.RawRefusedMessage(target));
                    var reason = LocalPrinters.UnreachableReason(target);
                    // An empty reason means the printer is ready; otherwise the reason doubles as
                    // the detail shown.
                    return (reason.Length == 0, reason);

                // An unrecognised transport is reported as unconfigured rather than thrown, so the
                // probe loop keeps going.
                default:
                    return (false, "No printer set for this device.");
            }
        }
        catch (Exception e)
        {
            // The detail is cut to its first 120 characters so one failure cannot fill the status
            // text.
            return (false, e.Message.Length <= 120 ? e.Message : e.Message[..120]);
        }
    }

    /// <summary>
    /// Sends the bytes over the named transport and destination. Throws with a useful message
    /// if it can't reach the printer.
    /// </summary>
    public static Task SendRawAsync(string transport, string target, byte[] data)
    {
        switch (transport)
        {
            case "network":
                // Addresses are parsed the same way as in the reachability check, so what is
                // probed is what is printed to.
                var (host, port) = NetworkPrinter.ParseAddress(target);
                return NetworkPrinter.SendRawAsync(host, port, data);
            case "os":
                return LocalPrinters.SendRawAsync(target, data);
            // Unlike the reachability check, an unknown transport throws here; PrintAsync records
            // it as that printer's failure.
            default:
                throw new InvalidOperationException($"Unknown printer transport \"{transport}\".");
        }
    }
}
