/*
 * Printer list entries from the server, with their settings, attached print devices and hardware
 * twins, plus the printer API replies and print-setting limits. The address checks and the address
 * label each build a fresh OrderPrinter from the fields and read it. The reach-check result lives
 * in Reachable and ReachDetail, the only properties that raise PropertyChanged.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using ManagerDesktop.Services;

namespace ManagerDesktop.Models;

/// <summary>A restaurant's printer, as the server lists it.</summary>
public class PrinterInfo : INotifyPropertyChanged
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public bool enabled { get; set; }

    public string protocol { get; set; } = "";

    public string address { get; set; } = "";

    public string mac { get; set; } = "";

    public int paper_columns { get; set; } = TicketRenderer.Columns80mm;

    public string media_type { get; set; } = TicketRenderer.MediaEscPos;

    public int copies { get; set; } = 1;

    /// <summary>
    /// This is called anew on every read of HasAddress and AddressLabel, so those show the current
    /// fields as OrderPrinter.Create interprets them.
    /// </summary>
    public OrderPrinter ToOrderPrinter() => OrderPrinter.Create(id, name, address, mac, paper_columns, media_type, copies);
    public bool HasAddress => ToOrderPrinter().HasAddress;
    public bool NoAddress => !HasAddress;
    /// <summary>
    /// This reads the built printer's values, not the raw fields. Any column count other than
    /// Columns58mm is labelled 80mm, and any media other than MediaPlain is labelled ESC/POS.
    /// </summary>
    public string AddressLabel { get { var p = ToOrderPrinter(); if (!p.HasAddress) return ""; return p.Address + " · " + (p.PaperColumns == TicketRenderer.Columns58mm ? "58mm" : "80mm") + " paper · " + (p.MediaType == TicketRenderer.MediaPlain ? "plain text" : "ESC/POS"); } }

    public const string NoAddressLabel = "No printer chosen yet — open Printer settings to choose it. Nothing can print its tickets until then.";

    public string NoAddressText => NoAddressLabel;

    public string CopiesLabel => copies > 1 ? copies + " sheets per order" : "one sheet per order";

    public bool IsAgent => protocol == PrinterProtocol.DesktopAgent;
    public List<string> devices { get; set; } = new();

    /// <summary>
    /// Three or more devices name the first and count the rest, so A, B and C read "Printing from A
    /// and 2 other devices".
    /// </summary>
    public string DevicesLabel => devices.Count switch
    {
        0 => "No device is connected to print — tickets wait until one is.",
        1 => "Printing from " + devices[0],
        2 => "Printing from " + devices[0] + " and " + devices[1],
        _ => "Printing from " + devices[0] + " and " + (devices.Count - 1) + " other devices",
    };

    public bool NeedsDevice => devices.Count == 0;

    private bool? _reachable;
    /// <summary>
    /// Null means there is no reach-check result yet, true means reachable and false means failed.
    /// A change also notifies ReachOk and ReachFailed so that bindings on them refresh.
    /// </summary>
    public bool? Reachable
    {
        get => _reachable;
        set
        {
            if (_reachable == value) return;
            _reachable = value;
            Raise(nameof(Reachable), nameof(ReachOk), nameof(ReachFailed));
        }
    }

    private string _reachDetail = "";
    public string ReachDetail
    {
        get => _reachDetail;
        set
        {
            // Null is stored as an empty string, so the getter never returns null.
            var next = value ?? "";
            if (_reachDetail == next) return;
            _reachDetail = next;
            Raise(nameof(ReachDetail));
        }
    }

    public bool ReachOk => _reachable == true;
    public bool ReachFailed => _reachable == false;

    /// <summary>
    /// This depends on a plain list that raises no change notice when it is replaced.
    /// </summary>
    public bool SharesHardware => shares_hardware_with.Count > 0;
    public List<string> shares_hardware_with { get; set; } = new();

    /// <summary>The banner's text, naming every twin.</summary>
    public string SharesHardwareLabel => shares_hardware_with.Count switch
    {
        0 => "",
        1 => "⚠ This looks like the same printer as “" + shares_hardware_with[0] + "”. Every order will print on it twice — remove one of the two.",
        _ => "⚠ This looks like the same printer as " + shares_hardware_with.Count + " others "
             + "(" + string.Join(", ", shares_hardware_with) + "). Every order will print on it once per row.",
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(params string[] names)
    {
        // One event is raised per name, so a single setter can refresh every property derived from
        // its field.
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

public class PrinterProtocolInfo { public string protocol { get; set; } = ""; }

public class PrinterCapabilities
{
    public List<PrinterProtocolInfo> protocols { get; set; } = new();
}

public class CreatePrinterResult
{
    public PrinterInfo? printer { get; set; }
}

public class CreatePrintAgentResult
{
    public string id { get; set; } = "";
    public string device_label { get; set; } = "";
    public string token { get; set; } = "";
}

public class PrintAgentSession
{
    public long restaurant_id { get; set; }
    public string token { get; set; } = "";
}

public class PrintSettings
{
    /// <summary>
    /// These defaults apply when the server omits a field; 1440 minutes is 24 hours, and copies top
    /// out at 10.
    /// </summary>
    public bool catch_up_enabled { get; set; } = true;
    public int pickup_window_orders { get; set; }
    public int pickup_window_minutes { get; set; } = 60;
    public int min_pickup_window_orders { get; set; }
    public int min_pickup_window_minutes { get; set; } = 5;
    public int max_pickup_window_minutes { get; set; } = 1440;
    public int max_pickup_window_orders { get; set; } = 100;
    public int max_copies { get; set; } = 10;
}

public static class PrinterProtocol
{
    public const string DesktopAgent = "desktop_agent";
}
