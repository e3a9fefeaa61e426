using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Dialogs;

/// <summary>
/// Where a ticket thermal printer lives — found or typed.
///
/// <c>Chosen()</c> returns ("network" | "os", target) — never
/// both answers; a network address wins when one is typed, since that is what
/// was asked for.
/// </summary>
public class PrinterTargetPicker : StackPanel
{
    /// <param name="networkOnly">
    /// The printer must be on the restaurant's own network, reached by an
    /// address ("203.0.113.26:6101", a LAN "10.0.x.x:9101"), so printers
    /// installed on this computer are not listed. Where this is false the
    /// installed printers are offered as well.
    /// </param>
    public PrinterTargetPicker(bool networkOnly = false)
    {
        _networkOnly = networkOnly;
        Children.Add(DialogParts.Label("Printer"));
        _scan.Classes.Add("ghost");
        _scan.Classes.Add("small");
        _scan.Click += async (_, _) => await Scan();
        _scanStatus.VerticalAlignment = VerticalAlignment.Center;
        _scanStatus.Margin = new Thickness(10, 0, 0, 0);
        var scanRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_scan, Dock.Left);
        scanRow.Children.Add(_scan);
        scanRow.Children.Add(_scanStatus);
        Children.Add(scanRow);
        _found.SelectionChanged += OnFoundSelected;
        Children.Add(new Border
        {
            BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Child = _found,
            Margin = new Thickness(0, 0, 0, 12),
        });
        _leftOut.Name = "TxtLeftOut";
        _leftOut.Margin = new Thickness(0, 0, 0, 12);
        Children.Add(_leftOut);
        Children.Add(DialogParts.Label("Not in the list? Type the printer's address"));
        _address.TextChanged += OnAddressTyped;
        Children.Add(_address);
        Children.Add(DialogParts.Hint(
            networkOnly
                ? "Port 9100 is assumed — add ':9100' or another port only if the printer's setup sheet " +
                  "says so. Every device in the restaurant prints to this address, so the printer must be on " +
                  "the restaurant's network."
                : "Port 9100 is assumed — add ':9100' or another port only if the printer's setup sheet " +
                  "says so. The printer must be on the same network as this computer."));
        FillList();
    }

    /// <summary>Raised when the operator picks a printer from the list or types an address.</summary>
    public event Action? ChoiceChanged;

    /// <summary>True once a network scan has been started.</summary>
    public bool Scanned { get; private set; }

    private readonly bool _networkOnly;
    private readonly List<PrinterScanner.Found> _items = new();

    private bool _syncing; // programmatic selection/typing must not re-enter this picker
    private CancellationTokenSource? _scanCts;

    private readonly Button _scan = new() { Name = "BtnScan", Content = "Scan for printers" };
    private readonly TextBlock _scanStatus = DialogParts.Hint("");
    private readonly ListBox _found = new() { Name = "LstFound", MaxHeight = 200 };
    private readonly TextBlock _leftOut = DialogParts.Hint("");
    private readonly TextBox _address = new() { Name = "TxtAddress", Watermark = "192.168.1.50", MinHeight = 40 };

    /// <summary>
    /// Start the network scan. Cancels a scan still running.
    /// </summary>
    public async Task Scan()
    {
        // A running scan is cancelled first, so its late result is dropped at the cancellation
        // check below instead of overwriting this one.
        _scanCts?.Cancel();
        var cts = _scanCts = new CancellationTokenSource();
        Scanned = true;
        _scan.IsEnabled = false;
        _scanStatus.Foreground = Brushes.Gray;
        _scanStatus.Text = "Looking for network printers…";
        // Installed printers are refreshed before the scan, and the previous network results stay
        // listed until new ones arrive.
        FillList();
        try
        {
            var found = await PrinterScanner.ScanNetworkAsync(cts.Token);
            // A scan superseded by a newer one or stopped by CancelScan leaves the list untouched.
            if (cts.IsCancellationRequested) return;
            // Only network entries are replaced, so installed printers stay listed.
            _items.RemoveAll(i => i.Transport == "network");
            _items.AddRange(found);
            Render();
            _scanStatus.Text = found.Count switch
            {
                0 => "No network printer answered on port 9100. If yours is on " +
                     "this network, type its address below.",
                1 => "Found 1 network printer.",
                _ => $"Found {found.Count} network printers.",
            };
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _scanStatus.Text = $"The network scan failed: {ex.Message}";
        }
        finally
        {
            // Only the newest scan re-enables the button, so a superseded scan finishing late
            // cannot enable it while a newer one runs.
            if (ReferenceEquals(_scanCts, cts))
                _scan.IsEnabled = true;
        }
    }

    public void CancelScan() => _scanCts?.Cancel();

    /// <summary>("network" | "os", target) — stays empty when nothing is chosen.</summary>
    public (string Transport, string Target) Chosen()
    {
        var typed = (_address.Text ?? "").Trim();
        // A typed address wins over any list selection.
        if (typed.Length > 0) return ("network", typed);
        var li = _found.SelectedItem as ListBoxItem;
        // With no selection this returns ("", "").
        if (li?.Tag is not PrinterScanner.Found f) return ("", "");
        return (f.Transport, f.Target);
    }

    /// <summary>
    /// Select what the caller stored before showing the picker. A saved local
    /// printer that is not in the list is reported in the status line. An
    /// empty target is ignored.
    /// </summary>
    public void Prefill(string transport, string target)
    {
        target = (target ?? "").Trim();
        if (target.Length == 0) return;
        // This keeps the selection made by Select from writing back into the Address box.
        _syncing = true;
        // A stored local printer is ignored in a network-only picker, since such printers are
        // never listed there.
        if (transport == "network")
        {
            // The Address box carries the stored target even when no listed entry matches it, and
            // Select highlights a match only if one is listed.
            _address.Text = target;
            Select("network", target);
        }
        else if (transport == "os" && !_networkOnly)
        {
            Select("os", target);
            // No selection means the saved printer is not listed: either it is no longer installed
            // or its driver refuses raw printing.
            if (_found.SelectedItem == null)
            {
                _scanStatus.Text = LocalPrinters.AcceptsRaw(target)
                    ? $"“{target}” is no longer installed on this computer — choose another."
                    : $"{LocalPrinters.RawRefusedMessage(target)} Choose another.";
                _scanStatus.Foreground = Brushes.Goldenrod;
            }
        }
        _syncing = false;
    }

    private void FillList()
    {
        // Installed() never rescans the network — this must merge with the last
        // network result, not erase it.
        var net = _items.Where(i => i.Transport == "network").ToList();
        _items.Clear();

        // A network-only picker does not offer printers installed on this computer.
        if (_networkOnly)
        {
            _leftOut.Text = "";
            _leftOut.IsVisible = false;
        }
        else
        {
            _items.AddRange(PrinterScanner.Installed(out var driverOnly));
            _leftOut.Text = driverOnly.Count switch
            {
                0 => "",
                1 => $"Not listed: {driverOnly[0]} — its Windows driver can't print tickets.",
                _ => $"Not listed: {string.Join(", ", driverOnly)} — their Windows drivers can't print tickets.",
            };
            // The line is hidden when no installed printer was left out.
            _leftOut.IsVisible = driverOnly.Count > 0;
        }

        _items.AddRange(net);
        Render();
    }

    /// <summary>
    /// Redo the list in place, keeping whatever was chosen — either still in
    /// it, or carried by the Address box.
    /// </summary>
    private void Render()
    {
        // The choice is read before clearing, because clearing the items drops the selection.
        var (keepTransport, keepTarget) = Chosen();

        // Clearing and reselecting fire SelectionChanged, and the flag stops OnFoundSelected from
        // rewriting the Address box or raising ChoiceChanged.
        _syncing = true;
        _found.Items.Clear();
        foreach (var f in _items)
            _found.Items.Add(new ListBoxItem { Content = f.Label, Tag = f });
        Select(keepTransport, keepTarget);
        _syncing = false;
    }

    private void Select(string transport, string target) =>
        _found.SelectedItem = _found.Items.OfType<ListBoxItem>()
            .FirstOrDefault(li => li.Tag is PrinterScanner.Found f
                && f.Transport == transport && SameTarget(f, target));

    /// <summary>
    /// Network targets are compared by parsed address and port, not by string:
    /// a probed answer carries the port it answered on ("192.168.1.50:9100"),
    /// while a stored target keeps whatever wording was typed ("192.168.1.50").
    /// Both mean port 9100.
    /// </summary>
    private static bool SameTarget(PrinterScanner.Found f, string target)
    {
        // Installed printers match only by exact name.
        if (f.Transport != "network") return f.Target == target;
        var (aHost, aPort) = NetworkPrinter.ParseAddress(f.Target);
        var (bHost, bPort) = NetworkPrinter.ParseAddress(target);
        return aHost == bHost && aPort == bPort;
    }

    private void OnFoundSelected(object? s, SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        if (_found.SelectedItem is not ListBoxItem { Tag: PrinterScanner.Found f }) return;
        _syncing = true;
        // Picking an installed printer empties the Address box, because a typed address would
        // otherwise win in Chosen.
        _address.Text = f.Transport == "network" ? f.Target : "";
        _syncing = false;
        ChoiceChanged?.Invoke();
    }

    private void OnAddressTyped(object? s, TextChangedEventArgs e)
    {
        // Text set by Prefill or by a picked entry is not the user typing.
        if (_syncing) return;
        var typed = (_address.Text ?? "").Trim();
        // Emptying the box leaves the list selection as it was and raises nothing.
        if (typed.Length == 0) return;
        _syncing = true;
        // This highlights the listed printer with the same address and port, or clears the
        // selection when none matches.
        Select("network", typed);
        _syncing = false;
        ChoiceChanged?.Invoke();
    }
}
