using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ManagerDesktop.Services;

/// <summary>
/// The receipt printers configured on this computer, kept in receipt_printers.json.
/// A receipt is sent to every printer that is ready; at most <see cref="MaxPrinters"/>
/// can be configured.
/// </summary>
public static class ReceiptPrinters
{
    /// <summary>The most receipt printers that can be configured.</summary>
    public const int MaxPrinters = 10;

    /// <summary>Whether any receipt printer is configured at all.</summary>
    public static bool Any => All.Count > 0;

    /// <summary>Every receipt printer that is fully configured and can take a job.</summary>
    public static List<ReceiptPrinter> Ready => All.Where(p => p.IsReady).ToList();

    /// <summary>
    /// Path backing <see cref="Load"/> and <see cref="Save"/>. Empty until <see cref="Load"/>
    /// is called, so nothing is saved before then.
    /// </summary>
    static string _path = "";

    /// <summary>
    /// Load replaces the list rather than refilling it, so code holding the old list keeps the old
    /// contents.
    /// </summary>
    public static List<ReceiptPrinter> All { get; private set; } = new();

    /// <summary>
    /// Reads receipt_printers.json from the storage folder. Missing or corrupt files yield an
    /// empty list rather than an exception, because the printer list is configuration the
    /// user can always rebuild.
    /// </summary>
    public static void Load(string folder)
    {
        // The path is set before reading, so even after a failed read the next Save writes here
        // and replaces the unreadable file.
        _path = Path.Combine(folder, "receipt_printers.json");
        All = new List<ReceiptPrinter>();

        try
        {
            if (!File.Exists(_path)) return;

            var loaded = JsonSerializer.Deserialize<List<ReceiptPrinter>>(File.ReadAllText(_path));
            if (loaded == null) return;

            foreach (var p in loaded)
            {
                // Widths are normalised on load, so later layout never sees an unsupported value.
                p.paper_columns = Services.TicketRenderer.NormaliseColumns(p.paper_columns);
                // Any media type other than text/plain becomes ESC/POS.
                if (p.media_type != Services.TicketRenderer.MediaPlain)
                    p.media_type = Services.TicketRenderer.MediaEscPos;

                // Only the transports this app can run; anything else gets the default.
                if (!RawPrinting.Transports.Contains(p.transport))
                    p.transport = RawPrinting.DefaultTransport;

                All.Add(p);
            }

            // A saved list longer than the cap is cut back to it.
            if (All.Count > MaxPrinters)
                All = All.Take(MaxPrinters).ToList();
        }
        catch
        {
            // Any failure, even partway through, leaves an empty list rather than a partly loaded
            // one.
            All = new List<ReceiptPrinter>();
        }
    }

    /// <summary>Writes the list back to disk so configured printers survive a restart.</summary>
    public static void Save()
    {
        // Does nothing before Load has set a path.
        if (string.IsNullOrEmpty(_path)) return;

        try
        {
            // Properties marked JsonIgnore are not written, so reachability is never persisted.
            File.WriteAllText(_path, JsonSerializer.Serialize(All));
        }
        catch
        {
            // Failing to save the list is non-fatal.
        }
    }

    /// <summary>Adds a fresh printer, using the default transport.</summary>
    public static ReceiptPrinter Add()
    {
        // Numbering follows the current count: with two printers the new one is "Receipt printer
        // 3". After removals a name can repeat.
        var printer = new ReceiptPrinter
        {
            name = All.Count == 0 ? "Receipt printer" : $"Receipt printer {All.Count + 1}",
            transport = RawPrinting.DefaultTransport,
        };
        All.Add(printer);
        Save();
        return printer;
    }

    public static void Remove(ReceiptPrinter p)
    {
        // Printers are matched by reference; removing one not in the list changes nothing but
        // still saves.
        All.Remove(p);
        Save();
    }
}

/// <summary>
/// One receipt printer, configured on this computer.
///
/// transport picks its method: "os" sends the data to a printer installed here, whether it
/// comes through USB, Bluetooth or anywhere else;
/// "network" writes to a raw TCP socket, almost always port 9100.
/// media_type is how the bytes are dressed for the device: application/octet-stream
/// is ESC/POS; text/plain is plain text.
/// </summary>
public class ReceiptPrinter : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    void Raise(params string[] names)
    {
        foreach (var n in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public string name { get; set; } = "";
    public string transport { get; set; } = "os";

    /// <summary>
    /// The destination, whose meaning is set by the transport: for OS, the printer's name;
    /// for network, the address — IP, IP:port, host, or host:port.
    /// </summary>
    public string target { get; set; } = "";

    /// <summary>
    /// Whether the printer answered the last reachability check: <c>true</c> or
    /// <c>false</c> once asked, <c>null</c> until then.
    /// </summary>
    bool? _reachable;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool? Reachable
    {
        get => _reachable;
        set
        {
            // An unchanged value raises no notifications.
            if (_reachable == value) return;
            _reachable = value;
            // ReachOk, ReachFailed and ReachLabel are computed from this value, so their change
            // events are raised with it.
            Raise(nameof(Reachable), nameof(ReachOk), nameof(ReachFailed), nameof(ReachLabel));
        }
    }

    /// <summary>
    /// Null, meaning not yet asked, is neither OK nor failed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ReachOk => Reachable == true;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ReachFailed => Reachable == false;   // == not !, for the same null reason

    string _reachDetail = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string ReachDetail
    {
        get => _reachDetail;
        set
        {
            // A null detail is stored as empty.
            var v = value ?? "";
            if (_reachDetail == v) return;
            _reachDetail = v;
            Raise(nameof(ReachDetail), nameof(ReachLabel));
        }
    }

    /// <summary>
    /// Whenever the printer is not OK, the label shows the detail, which is empty while the state
    /// is unknown.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ReachLabel => ReachOk ? "Online" : ReachDetail;

    [System.Text.Json.Serialization.JsonIgnore]
    public string TargetLabel
    {
        get
        {
            if (string.IsNullOrWhiteSpace(target))
                return "No printer chosen — this one prints nothing";
            return PrintAgent.TransportLabel(transport) + " · " + target;
        }
    }

    /// <summary>
    /// Only 32 columns shows as 58mm; every other width is labelled 80mm.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string PaperLabel => paper_columns == TicketRenderer.Columns58mm ? "58mm" : "80mm";

    [System.Text.Json.Serialization.JsonIgnore]
    public string FormatLabel =>
        PaperLabel + " paper · " +
        (media_type == TicketRenderer.MediaPlain ? "plain text" : "ESC/POS");

    /// <summary>
    /// Paper width in printable characters: 48 for 80mm rolls, 32 for 58mm ones.
    /// </summary>
    public int paper_columns { get; set; } = TicketRenderer.Columns80mm;

    /// <summary>Content type the printed bytes are sent as. ESC/POS unless told otherwise.</summary>
    public string media_type { get; set; } = TicketRenderer.MediaEscPos;

    /// <summary>True once a destination has been chosen.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsReady => !string.IsNullOrWhiteSpace(target);
}
