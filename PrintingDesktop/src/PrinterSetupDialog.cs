/*
 * Builds a printer form in code, fills it from an existing printer when editing, and turns Save
 * into a create or update call to ApiService. The constructor lays every control into one
 * StackPanel and wires the handlers. OnTest sends a test ticket through PrintAgent to whatever
 * address the picker holds. OnSave first checks the name and address against the printer list
 * passed in, then sends the form. Both handlers read the paper and language boxes through Columns
 * and MediaType, so a test and a save use the same settings, and _saving keeps saves from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace PrintingDesktop;

/// <summary>
/// Adds a kitchen printer to the restaurant, or changes one, on the server. Every printing
/// device of the restaurant prints to it, so it is chosen by network address only. Closes with
/// true only once the server has saved it.
/// </summary>
public class PrinterSetupDialog : DialogBase
{
    /// <summary>
    /// The duplicate-name and duplicate-address checks in OnSave look only at this list, as it was
    /// when the dialog opened; they do not fetch a fresh one from the server.
    /// </summary>
    readonly List<PrinterInfo> _printers;
    /// <summary>
    /// Null when adding. When set, its id is left out of the duplicate checks, and its protocol and
    /// mac can carry over into the saved body.
    /// </summary>
    readonly PrinterInfo? _editing;

    readonly TextBox _name = new() { Name = "TxtName", Watermark = "Kitchen", Margin = new Thickness(0, 0, 0, 8) };
    readonly CheckBox _enabled = new() { Name = "ChkEnabled", Content = "Print kitchen tickets on this printer", IsChecked = true };
    readonly PrinterTargetPicker _picker = new(networkOnly: true);
    readonly ComboBox _paper = new() { Name = "CmbPaper", HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly ComboBox _media = new() { Name = "CmbMedia", HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// The upper limit is not fixed here; the constructor sets Maximum from the caller's maxCopies.
    /// </summary>
    readonly NumericUpDown _copies = new() { Name = "NumCopies", Minimum = 1, Increment = 1, FormatString = "0", Value = 1 };
    readonly TextBlock _testStatus = DialogParts.Hint("");
    readonly TextBlock _err = new();
    readonly Button _test = new() { Name = "BtnTest", Content = "Print a test ticket" };
    readonly Button _save = new() { Name = "BtnSave", Content = "Save" };
    /// <summary>
    /// True only while a create or update call is awaited; the finally block in OnSave clears it
    /// even when the call throws.
    /// </summary>
    bool _saving;

    public PrinterSetupDialog(List<PrinterInfo> printers, int maxCopies, PrinterInfo? editing)
    {
        _printers = printers;
        _editing = editing;
        // Title must be set before the panel is built, because the heading TextBlock below copies
        // it.
        Title = editing == null ? "Add Printer" : "Printer settings";
        Width = 480; CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 20) });

        panel.Children.Add(Label("Name"));
        panel.Children.Add(_name);
        panel.Children.Add(_enabled);
        panel.Children.Add(DialogParts.Rule());

        // A test result is about the printer it went to, not a newly chosen one.
        _picker.ChoiceChanged += () => _testStatus.Text = "";
        panel.Children.Add(_picker);
        panel.Children.Add(DialogParts.Rule());

        // The tags are what is sent: paper_columns and media_type.
        _paper.Items.Add(new ComboBoxItem { Content = "80mm paper (48 columns)", Tag = TicketRenderer.Columns80mm });
        _paper.Items.Add(new ComboBoxItem { Content = "58mm paper (32 columns)", Tag = TicketRenderer.Columns58mm });
        _media.Items.Add(new ComboBoxItem { Content = "ESC/POS (most ticket printers)", Tag = TicketRenderer.MediaEscPos });
        _media.Items.Add(new ComboBoxItem { Content = "Plain text", Tag = TicketRenderer.MediaPlain });
        panel.Children.Add(Label("Paper width"));
        panel.Children.Add(_paper);
        panel.Children.Add(DialogParts.Spaced(Label("Printer language")));
        panel.Children.Add(_media);
        panel.Children.Add(DialogParts.Spaced(Label("Sheets per order")));
        // The same maxCopies value feeds both the control's limit and the hint text, so the two
        // always agree.
        _copies.Maximum = maxCopies;
        panel.Children.Add(_copies);
        panel.Children.Add(DialogParts.Hint($"1 to {maxCopies}."));

        _test.Classes.Add("ghost"); _test.Classes.Add("small");
        _test.Margin = new Thickness(0, 16, 0, 0);
        _test.Click += OnTest;
        panel.Children.Add(_test);
        panel.Children.Add(_testStatus);

        _err.Name = "TxtError";
        _err.Foreground = Brushes.IndianRed; _err.TextWrapping = TextWrapping.Wrap;
        _err.IsVisible = false; _err.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(_err);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new Thickness(0, 16, 0, 0) };
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost"); cancel.Click += (_, _) => Close(false);
        _save.Classes.Add("accent"); _save.Click += OnSave;
        btns.Children.Add(cancel); btns.Children.Add(_save);
        panel.Children.Add(btns);

        Content = panel;

        // Selection happens only after the items exist. A new printer starts on 80mm paper and
        // ESC/POS; an edited one starts on its stored values.
        DialogParts.SelectTag(_paper, editing?.paper_columns ?? TicketRenderer.Columns80mm);
        DialogParts.SelectTag(_media, editing?.media_type ?? TicketRenderer.MediaEscPos);
        if (editing != null)
        {
            _name.Text = editing.name;
            _enabled.IsChecked = editing.enabled;
            // The stored address goes into the picker as a network target, and OnSave reads it
            // back through Chosen().Target.
            _picker.Prefill("network", editing.address);
            _copies.Value = editing.copies;
        }
    }

    /// <summary>
    /// Cancelling the scan before the base call ends any scan still running once the window leaves
    /// the screen.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // A scan still running when the dialog closes has nobody to show its answer to.
        _picker.CancelScan();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Each property reads the Tag of the selected item and falls back to 80mm or ESC/POS when
    /// nothing is selected.
    /// </summary>
    int Columns => DialogParts.SelectedTag(_paper, TicketRenderer.Columns80mm);
    string MediaType => DialogParts.SelectedTag(_media, TicketRenderer.MediaEscPos);

    /// <summary>
    /// The button stays disabled until the send finishes, so only one test runs at a time. The
    /// status shows gray while sending, and red with the exception's message if the send fails.
    /// </summary>
    async void OnTest(object? s, RoutedEventArgs e)
    {
        // The address is read once, at the click. A later change in the picker clears the status
        // through ChoiceChanged.
        var address = _picker.Chosen().Target;
        _test.IsEnabled = false;
        _testStatus.Foreground = Brushes.Gray;
        _testStatus.Text = "Sending a test ticket…";
        try
        {
            // The "network" kind here matches the kind the constructor prefills with.
            await PrintAgent.TestPrintAsync("network", address, MediaType, Columns);
            _testStatus.Text = $"Sent a test ticket to {address}. Check that it came out right.";
        }
        // An empty address fails here with the printer's own no-address message.
        catch (Exception ex) { _testStatus.Foreground = Brushes.IndianRed; _testStatus.Text = ex.Message; }
        finally { _test.IsEnabled = true; }
    }

    async void OnSave(object? s, RoutedEventArgs e)
    {
        // One create or update at a time, however often Save is clicked.
        if (_saving) return;
        // The old error is hidden at the start of each attempt, so a message already dealt with
        // does not linger.
        _err.IsVisible = false;

        // The name is trimmed, and the check below also trims stored names and ignores case. For
        // example, "kitchen" clashes with an existing "Kitchen ".
        var name = (_name.Text ?? "").Trim();
        var address = _picker.Chosen().Target;
        // Leaving out the printer being edited means keeping its own name or address is not a
        // clash. When adding, _editing?.id is null, so the list keeps every printer whose id is
        // set.
        var others = _printers.Where(p => p.id != _editing?.id).ToList();
        // The checks run in order: empty name, name taken, address taken. The first one that fails
        // shows its message and stops the save.
        if (name.Length == 0) { ShowError("Give the printer a name."); return; }
        if (others.Any(p => string.Equals(p.name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            ShowError($"Another printer is already called “{name}”.");
            return;
        }
        // Two rows at one address would print every order twice on the same printer.
        if (address.Length > 0 && others.FirstOrDefault(p => SameAddress(p.address, address)) is { } twin)
        {
            ShowError($"“{twin.name}” already prints to {address}.");
            return;
        }

        // The anonymous type's property names are the field names sent to the server.
        var body = new
        {
            name,
            enabled = _enabled.IsChecked == true,
            protocol = _editing?.protocol is { Length: > 0 } kept ? kept : PrinterProtocol.DesktopAgent,
            address,
            // A stored hardware address belongs to the old address; the probe learns the new one.
            mac = _editing != null && SameAddress(_editing.address, address) ? _editing.mac : "",
            paper_columns = Columns,
            media_type = MediaType,
            copies = (int)(_copies.Value ?? 1),
        };

        // The flag and the disabled button are set before the await, so clicks made during the
        // call do nothing.
        _saving = true; _save.IsEnabled = false;
        try
        {
            if (_editing != null) await ApiService.UpdatePrinter(_editing.id, body);
            else                  await ApiService.CreatePrinter(body);
            // The dialog closes with true only when the call returns without throwing. Any
            // exception keeps it open and shows the exception's message in _err.
            Close(true);
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { _saving = false; _save.IsEnabled = true; }
    }

    /// <summary>Addresses are compared by host and port, so "10.0.0.5" and "10.0.0.5:9100" match.</summary>
    static bool SameAddress(string a, string b)
    {
        // The host is compared ignoring case, but the ports must be equal. What port an address
        // without one gets is up to ParseAddress.
        var (aHost, aPort) = NetworkPrinter.ParseAddress(a);
        var (bHost, bPort) = NetworkPrinter.ParseAddress(b);
        return aPort == bPort && string.Equals(aHost, bHost, StringComparison.OrdinalIgnoreCase);
    }

    void ShowError(string msg)
    {
        _err.Text = msg;
        _err.IsVisible = true;
    }
}
