/*
 * Adds or edits a receipt printer in a fixed-width dialog with a name box, a destination picker, a
 * paper width and a ticket format. Test print sends a ticket to whatever destination, paper and
 * format are chosen right now, without storing anything. Save either takes the printer being
 * edited or creates one, copies the choices onto it, persists the list and closes with true.
 * Cancel closes with false. When the window leaves the visual tree, the picker's scan is
 * cancelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Services;
using System;

namespace ManagerDesktop.Ava.Dialogs;

// Adds or edits one of this computer's receipt printers. Nothing is stored until Save, so a
// cancelled add leaves no blank entry behind (ReceiptPrinters.Add saves at once).
public class ReceiptPrinterSetupDialog : DialogBase {
    /// <summary>
    /// Null while adding; Save then makes the entry, and only at that point.
    /// </summary>
    private readonly ReceiptPrinter? _editing;
    private readonly TextBox _name = new() { Name = "TxtName" };
    private readonly PrinterTargetPicker _picker = new(networkOnly: false);
    private readonly ComboBox _paper = new() { Name = "CmbPaper", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox _media = new() { Name = "CmbMedia", HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Shared status line for test-print progress and errors; it starts empty.
    /// </summary>
    private readonly TextBlock _status = DialogParts.Hint("");
    private readonly Button _test = new() { Name = "BtnTest", Content = "Test print" };

    /// <summary>
    /// existingCount only shapes the default name: 0 gives "Receipt printer", and 2 gives "Receipt
    /// printer 3".
    /// </summary>
    public ReceiptPrinterSetupDialog(ReceiptPrinter? editing, int existingCount) {
        _editing = editing;

        // The title is set first because it is reused below as the dialog's bold heading.
        Title = editing == null ? "Add receipt printer" : "Edit receipt printer";
        Width = 460;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock {
            Text = Title,
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 20),
        });

        panel.Children.Add(Label("Name"));
        // A new printer is offered the name ReceiptPrinters.Add would give it.
        _name.Text = editing?.name
            ?? (existingCount == 0 ? "Receipt printer" : $"Receipt printer {existingCount + 1}");
        _name.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(_name);

        panel.Children.Add(_picker);

        panel.Children.Add(DialogParts.Spaced(Label("Paper")));
        // Each item's Tag holds the column count that Columns reads back when the dialog tests or
        // saves.
        _paper.Items.Add(new ComboBoxItem { Content = "80mm (48 columns)", Tag = TicketRenderer.Columns80mm });
        _paper.Items.Add(new ComboBoxItem { Content = "58mm (32 columns)", Tag = TicketRenderer.Columns58mm });
        // An edited printer shows its stored width, and a new one starts at 80mm.
        DialogParts.SelectTag(_paper, editing?.paper_columns ?? TicketRenderer.Columns80mm);
        panel.Children.Add(_paper);

        panel.Children.Add(DialogParts.Spaced(Label("Format")));
        _media.Items.Add(new ComboBoxItem { Content = "ESC/POS", Tag = TicketRenderer.MediaEscPos });
        _media.Items.Add(new ComboBoxItem { Content = "Plain text", Tag = TicketRenderer.MediaPlain });
        // The format follows the same pattern: the stored media type, or ESC/POS for a new
        // printer.
        DialogParts.SelectTag(_media, editing?.media_type ?? TicketRenderer.MediaEscPos);
        panel.Children.Add(_media);

        panel.Children.Add(_status);

        var buttons = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost");
        cancel.Click += (_, _) => Close(false);
        _test.Classes.Add("ghost");
        _test.Click += OnTest;
        var save = new Button { Name = "BtnSave", Content = "Save" };
        save.Classes.Add("accent");
        save.Click += OnSave;
        buttons.Children.Add(cancel);
        buttons.Children.Add(_test);
        buttons.Children.Add(save);
        panel.Children.Add(buttons);

        // The ScrollViewer lets the panel scroll once its content grows taller than 640.
        Content = new ScrollViewer { Content = panel, MaxHeight = 640 };

        // Prefill runs after the picker is in the panel. A new printer gets no prefill, so its
        // target stays empty until one is chosen.
        if (editing != null)
            _picker.Prefill(editing.transport, editing.target);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        // Cancels the picker's scan so it does not outlive the dialog.
        _picker.CancelScan();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Both read the current selection, falling back to 80mm or ESC/POS when nothing is selected.
    /// </summary>
    private int Columns => DialogParts.SelectedTag(_paper, TicketRenderer.Columns80mm);
    private string Media => DialogParts.SelectedTag(_media, TicketRenderer.MediaEscPos);

    /// <summary>
    /// This is an async void handler, so every failure is caught here and shown in red. The button
    /// stays disabled while the ticket is sent, so repeated clicks cannot queue more tickets, and
    /// finally re-enables it even after an error.
    /// </summary>
    private async void OnTest(object? sender, RoutedEventArgs e) {
        var (transport, target) = _picker.Chosen();
        // An empty target means nothing was picked or typed. The check runs before the button is
        // disabled.
        if (target.Length == 0) {
            Show("Choose a printer or type its address first.", Brushes.IndianRed);
            return;
        }
        _test.IsEnabled = false;
        Show("Printing a test ticket…", Brushes.Gray);
        try {
            // Uses the unsaved paper and format choices, so a setting can be tried before Save.
            await PrintAgent.TestPrintAsync(transport, target, Media, Columns);
            Show("Test ticket sent. Check that it came out of the printer.", Brushes.Gray);
        } catch (Exception ex) {
            Show($"The test print failed: {ex.Message}", Brushes.IndianRed);
        } finally {
            _test.IsEnabled = true;
        }
    }

    private void OnSave(object? sender, RoutedEventArgs e) {
        var (transport, target) = _picker.Chosen();
        // Because Add saves at once, it is called only here, after Save is pressed, and never from
        // Test or Cancel.
        var p = _editing ?? ReceiptPrinters.Add();
        var name = (_name.Text ?? "").Trim();
        // A blank name keeps the one the printer already has.
        if (name.Length > 0) p.name = name;
        // Nothing chosen keeps the stored destination.
        if (target.Length > 0) {
            p.transport = transport;
            p.target = target;
        }
        // Paper and format are always overwritten, while name and destination are kept when left
        // blank.
        p.paper_columns = Columns;
        p.media_type = Media;
        // The list is persisted once all fields are set, and the dialog then reports true.
        ReceiptPrinters.Save();
        Close(true);
    }

    /// <summary>
    /// Gray marks progress or success, and IndianRed marks a problem.
    /// </summary>
    private void Show(string text, IBrush brush) {
        _status.Text = text;
        _status.Foreground = brush;
    }
}
