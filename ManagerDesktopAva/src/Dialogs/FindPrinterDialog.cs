/*
 * The dialog builds its whole UI in the constructor, starts a scan once attached to the visual
 * tree and cancels it when detached. Scan fills _candidates and the list in the same order, so a
 * list index maps straight to a candidate. OnUse sends the chosen candidate's address and hardware
 * address to the API and closes with true, while Cancel closes with false. _saving and
 * UpdateUseButton keep the Use button disabled while nothing is selected or a save is running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ManagerDesktop.Ava.Dialogs;

// Scans the network for printers that answer, so a printer that is not
// answering at its stored address (or has none yet) can be given a new one.
// Only an address already known to be this printer is preselected; any other
// choice is left to the user. Each scan cancels the one before it.
public partial class FindPrinterDialog : DialogBase {
    private readonly PrinterInfo _printer;
    private readonly OrderPrinter _target;

    private readonly TextBlock _status;
    private readonly ListBox _found;
    private readonly TextBlock _err;
    private readonly Button _use;
    private readonly List<PrinterProbe.Candidate> _candidates = new();

    private CancellationTokenSource? _cts;
    private bool _saving;

    public FindPrinterDialog(PrinterInfo printer) {
        _printer = printer;
        // Converted once; every scan probes from this same target, and its HasAddress picks the
        // wording of the intro text below.
        _target = printer.ToOrderPrinter();

        Title = "Find it again";
        Width = 480;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };

        panel.Children.Add(new TextBlock {
            Text = Title,
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 4),
        });
        panel.Children.Add(new TextBlock {
            Text = _target.HasAddress
                ? $"“{printer.name}” is not answering at {_target.Address}. " +
                  "Looking for it at a different address on this network."
                : $"“{printer.name}” has no address yet. " +
                  "Looking for printers on this network.",
            FontSize = 13,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        });

        _status = DialogParts.Hint("");
        panel.Children.Add(_status);

        _found = new ListBox { Name = "LstFound", MaxHeight = 220 };
        // Any selection change, including the list being emptied by a new scan, re-evaluates
        // whether Use may be clicked.
        _found.SelectionChanged += (_, _) => UpdateUseButton();
        panel.Children.Add(new Border {
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = _found,
            Margin = new Thickness(0, 8, 0, 12),
        });
        panel.Children.Add(DialogParts.Hint(
            "Every address here answered as a printer. If the one you want is not " +
            "marked as this printer, check the address on the printer's own display " +
            "or self-test page before choosing — a wrong choice sends this printer's " +
            "tickets to a different machine."));

        _err = new TextBlock {
            Name = "TxtError",
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.IndianRed,
            Margin = new Thickness(0, 12, 0, 0),
        };
        panel.Children.Add(_err);

        var buttons = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0),
        };

        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost");
        // The false reaches a caller awaiting ShowDialog<bool>, the same as closing without a
        // choice.
        cancel.Click += (_, _) => Close(false);

        var scanAgain = new Button { Name = "BtnScanAgain", Content = "Scan again" };
        scanAgain.Classes.Add("ghost");
        // A click during a running scan is allowed, because Scan cancels the earlier run first.
        scanAgain.Click += async (_, _) => await Scan();

        _use = new Button { Name = "BtnUse", Content = "Use this address" };
        _use.Classes.Add("accent");
        _use.IsEnabled = false;
        _use.Click += OnUse;

        buttons.Children.Add(cancel);
        buttons.Children.Add(scanAgain);
        buttons.Children.Add(_use);
        panel.Children.Add(buttons);

        Content = panel;
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        // Started without awaiting; probe failures are caught inside Scan and shown in _err.
        _ = Scan();
    }

    protected override void OnDetachedFromVisualTree(
        VisualTreeAttachmentEventArgs e
    ) {
        // A scan that finishes after the dialog closes sees its token cancelled and returns
        // without touching the controls.
        _cts?.Cancel();
        base.OnDetachedFromVisualTree(e);
    }

    private async Task Scan() {
        // Each run gets its own token, and an older run that resumes after its await finds that
        // token cancelled and stops. As a result, only the newest scan writes results.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        _err.IsVisible = false;
        // Clearing the list drops the selection to -1, so Use is disabled until the new results
        // arrive.
        _candidates.Clear();
        _found.ItemsSource = null;
        _status.Text = "Looking for printers on this network…";
        UpdateUseButton();

        try {
            var found = await PrinterProbe.FindCandidatesAsync(_target, ct);
            // This window may have shut while the scan was running, in which
            // case the list is gone and so is anyone waiting on the result.
            if (ct.IsCancellationRequested)
                return;
            _candidates.AddRange(found);
        } catch (Exception ex) {
            // A real failure falls through with an empty list, so the "No printer answered" status
            // is shown together with the error text.
            if (ct.IsCancellationRequested)
                return;
            _err.Text = ex.Message;
            _err.IsVisible = true;
        }

        // Built from _candidates in order, so list position i describes _candidates[i], which
        // OnUse relies on.
        _found.ItemsSource = _candidates.Select(Describe).ToList();
        _status.Text = _candidates.Count switch {
            0 => "No printer answered anywhere on this network. Check that it is " +
                 "switched on and on the same network as this computer, then scan again.",
            1 => "One printer answered.",
            _ => $"{_candidates.Count} printers answered.",
        };

        // Only an address already known to be this printer is preselected.
        if (_candidates.Count > 0 && _candidates[0].IsRemembered)
            _found.SelectedIndex = 0;

        // Called again after the possible preselection, which enables Use when a remembered
        // address was selected.
        UpdateUseButton();
    }

    // The hardware address is what tells one printer apart from the next.
    private static string Describe(PrinterProbe.Candidate c) {
        if (c.IsRemembered)
            return $"{c.Address} — this printer (same hardware, {c.Mac})";
        // An empty Mac leaves the hardware part out, so the line reads just the address followed
        // by "a printer".
        var hardware = c.Mac.Length > 0 ? $", hardware {c.Mac}" : "";
        return $"{c.Address} — a printer{hardware}";
    }

    private void UpdateUseButton() {
        _use.IsEnabled = !_saving && _found.SelectedIndex >= 0;
    }

    private async void OnUse(object? s, RoutedEventArgs e) {
        if (_saving)
            return;

        var index = _found.SelectedIndex;
        // Checked against the current _candidates, so a selection that no longer matches the list
        // is ignored.
        if (index < 0 || index >= _candidates.Count)
            return;
        var candidate = _candidates[index];

        // Set before the await so a second click during the request is ignored, and the button
        // stays disabled until the finally block.
        _saving = true;
        _err.IsVisible = false;
        UpdateUseButton();

        try {
            await ApiService.UpdatePrinter(_printer.id, new Dictionary<string, object> {
                ["address"] = candidate.Address,
                ["mac"] = candidate.Mac,
            });
            Close(true);
        } catch (Exception ex) {
            _err.Text = ex.Message;
            _err.IsVisible = true;
        } finally {
            _saving = false;
            UpdateUseButton();
        }
    }
}
