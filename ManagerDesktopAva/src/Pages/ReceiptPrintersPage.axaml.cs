/*
 * Lists this computer's receipt printers, lets the user add, edit and remove them through dialogs,
 * and keeps each entry's reachability text current. Every change ends in ReloadReceiptPrinters,
 * which rebinds the list, starts the probe, applies its current state and refreshes the subtitle.
 * Probe results arrive two ways: the probe's OnChanged callback posts an update to the UI thread,
 * and a one-second timer reapplies state so the retry countdown text refreshes. Detaching from the
 * visual tree stops the timer, clears the callback and stops the probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ManagerDesktop.Services;
using ManagerDesktop.Ava.Dialogs;

namespace ManagerDesktop.Ava.Pages
{
    /// <summary>
    /// Receipt printers for THIS computer. A receipt prints on every printer on
    /// the device, so unlike kitchen tickets there is no single-device pick here.
    /// Saved locally only.
    /// </summary>
    public partial class ReceiptPrintersPage : UserControl
    {
        /// <summary>
        /// Created in StartProbeWatch, then stopped and set to null on detach.
        /// </summary>
        private DispatcherTimer? _probeTick;

        public ReceiptPrintersPage()
        {
            InitializeComponent();

            // Repaint as reachability arrives.
            StartProbeWatch();

            ReloadReceiptPrinters();
            ShowSummary();
        }

        private void ShowSummary()
        {
            var n = ReceiptPrinters.All.Count;
            TxtSub.Text = n == 0
                ? "Saved on this computer only. Kitchen tickets are printed by the printing apps and are not affected by anything here."
                : $"{n} on this computer · a receipt prints on every one of them · saved here and never sent to the server";
        }

        private void ReloadReceiptPrinters()
        {
            ShowReceiptPrinters();
            ReceiptPrinterProbe.Start();
            ApplyReceiptProbeState();
            ShowSummary();
        }

        private void ShowReceiptPrinters()
        {
            // ToList hands the control a new list on each call, so it rebinds after an add or
            // remove.
            ReceiptPrinterList.ItemsSource = ReceiptPrinters.All.ToList();
            TxtNoReceiptPrinters.IsVisible = ReceiptPrinters.All.Count == 0;
        }

        private async void OnAddReceiptPrinter(object? s, RoutedEventArgs e)
        {
            // At the limit the dialog never opens and an error shows instead.
            if (ReceiptPrinters.All.Count >= ReceiptPrinters.MaxPrinters)
            {
                ShowError($"This computer already has {ReceiptPrinters.MaxPrinters} receipt printers.");
                return;
            }
            // A null printer means adding a new one, and the current count is passed as the second
            // argument; editing passes 0.
            await OpenReceiptSetup(new ReceiptPrinterSetupDialog(null,
                ReceiptPrinters.All.Count));
        }

        private async void OnEditReceiptPrinter(object? s, RoutedEventArgs e)
        {
            if (s is not Button { Tag: ReceiptPrinter p }) return;
            await OpenReceiptSetup(new ReceiptPrinterSetupDialog(p, 0));
        }

        /// <summary>Edit / reconnect. Only applied when the user actually saved.</summary>
        private async System.Threading.Tasks.Task OpenReceiptSetup(ReceiptPrinterSetupDialog dlg)
        {
            TxtError.IsVisible = false;
            // A false result, such as a cancelled dialog, returns without reloading, so the page
            // stays as it was.
            if (!await dlg.ShowDialog<bool>(Owner)) return;
            ReloadReceiptPrinters();
        }

        private async void OnRemoveReceiptPrinter(object? s, RoutedEventArgs e)
        {
            if (s is not Button { Tag: ReceiptPrinter p }) return;
            if (!await MessageDialog.Confirm(Owner,
                    $"Remove \"{p.name}\"? Receipts will stop printing on it. Kitchen tickets are not affected.", "Confirm"))
                return;
            ReceiptPrinters.Remove(p);
            ReloadReceiptPrinters();
        }

        private void StartProbeWatch()
        {
            // OnChanged is a static slot, so this replaces any earlier handler; posting to the UI
            // thread keeps the updates to bound entries on that thread.
            ReceiptPrinterProbe.OnChanged = () => Dispatcher.UIThread.Post(ApplyReceiptProbeState);
            _probeTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _probeTick.Tick += (_, _) => ApplyReceiptProbeState();
            _probeTick.Start();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            _probeTick?.Stop();
            _probeTick = null;
            // Cleared before Stop so a late callback cannot post work for a detached page.
            ReceiptPrinterProbe.OnChanged = null;
            ReceiptPrinterProbe.Stop();
            base.OnDetachedFromVisualTree(e);
        }

        private static void ApplyReceiptProbeState()
        {
            foreach (var p in ReceiptPrinters.All)
            {
                var (reachable, detail) = ReceiptPrinterProbe.StateFor(p);
                p.Reachable = reachable;
                // Only false shows text; any other value clears it. Example: false, empty detail,
                // 5 seconds left gives "This computer cannot reach this printer. Trying again in
                // 5s."
                p.ReachDetail = reachable == false
                    ? (detail.Length > 0 ? detail : "This computer cannot reach this printer.") + NextAttemptLabel(ReceiptPrinterProbe.SecondsUntilNextAttempt)
                    : "";
            }
        }

        /// <summary>
        /// Zero or negative seconds reads as "Trying again now."
        /// </summary>
        private static string NextAttemptLabel(int secs) =>
            secs <= 0 ? " Trying again now." : $" Trying again in {secs}s.";

        /// <summary>
        /// The page itself is the owner passed to its dialogs.
        /// </summary>
        private Visual Owner => this;

        private void ShowError(string msg)
        {
            TxtError.Text = msg;
            TxtError.IsVisible = true;
        }
    }
}
