/*
 * Shows the restaurant's printers from the server with reachability from PrinterProbe, and edits
 * the catch-up (pick-up window) settings. Load is the central refresh: it fetches print settings,
 * then printers, passes the enabled printers to OrderPrinters, applies the probe state and rebinds
 * the list. Dialogs, deletion, the refresh button and WsService printer-change notifications all
 * end by calling Load. A one-second timer and PrinterProbe.OnChanged both rerun ApplyProbeState on
 * the UI thread, which keeps the retry countdown text current. Closing hides the window to the
 * tray when TrayAgent says to stay resident; otherwise it stops WsService and PrinterProbe, and
 * OnClosed detaches what StartProbeWatch registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace PrintingDesktop
{
    /// <summary>The printing desktop's window: the restaurant's printers, the add/edit/remove
    /// dialogs and the catch-up settings.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ticks once a second to refresh the retry countdown; stopped and cleared in OnClosed.
        /// </summary>
        private DispatcherTimer? _probeTick;
        /// <summary>
        /// Kept in a field so the same delegate instance can be removed from
        /// WsService.OnPrintersChanged in OnClosed; a fresh lambda there would not match and would
        /// stay subscribed.
        /// </summary>
        private Action? _onPrintersChanged;
        /// <summary>
        /// True only while ApplyCatchUp writes the toggle, so OnCatchUpToggled ignores the change
        /// event from that write instead of sending it back to the server.
        /// </summary>
        private bool _applyingCatchUp;

        private Visual DialogOwner => this;

        private List<PrinterInfo> _printers = new();
        /// <summary>
        /// Starts with defaults so the dialogs and ApplyCatchUp have values before the first fetch;
        /// Load keeps the previous settings when the server returns null.
        /// </summary>
        private PrintSettings _settings = new();

        public MainWindow()
        {
            InitializeComponent();
            TxtTitle.Text = "Printers · " + (AuthService.CurrentUser?.name ?? "Printing");

            var restaurantUrl = AuthService.CurrentUser?.restaurant_url ?? "";
            TxtRestaurantUrl.Text = restaurantUrl;
            // A null user or URL falls back to the empty string, which hides the URL row.
            PanelRestaurantUrl.IsVisible = restaurantUrl.Length > 0;

            TrayAgent.Attach(this);
            Closing += OnClosing;
            StartProbeWatch();
            // Discarded task because a constructor cannot await; Load catches its own exceptions
            // and shows them through ShowError.
            _ = Load();
        }

        private void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            // Keep printing when the window closes: this app is the restaurant's printing computer.
            if (!TrayAgent.ShouldStayResident)
            {
                WsService.Stop();
                PrinterProbe.Stop();
                return;
            }
            // Cancelling the close keeps WsService and PrinterProbe running while the window sits
            // in the tray.
            e.Cancel = true;
            TrayAgent.HideToTray();
        }

        private void StartProbeWatch()
        {
            // Probe results change what each row says about reaching its printer.
            PrinterProbe.OnChanged = () => Dispatcher.UIThread.Post(ApplyProbeState);

            // Counts the seconds until the next attempt down, without making a connection.
            _probeTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // DispatcherTimer raises Tick on the UI thread, so unlike the probe callback no Post
            // is needed here.
            _probeTick.Tick += (_, _) => ApplyProbeState();
            _probeTick.Start();

            // When printers change elsewhere, this window asks the server again.
            _onPrintersChanged = () => Dispatcher.UIThread.Post(() => _ = Load());
            // Paired with the -= in OnClosed.
            WsService.OnPrintersChanged += _onPrintersChanged;
        }

        protected override void OnClosed(EventArgs e)
        {
            _probeTick?.Stop();
            _probeTick = null;
            // Cleared so probe results no longer post updates to a closed window.
            PrinterProbe.OnChanged = null;
            WsService.OnPrintersChanged -= _onPrintersChanged;
            base.OnClosed(e);
        }

        private async void OnSignOut(object? s, RoutedEventArgs e)
        {
            // Stop printing before signing out: an agent left running under nobody's token
            // would never be able to fetch another ticket.
            var ok = await MessageDialog.Confirm(DialogOwner,
                "Stop printing on this computer and sign out? Kitchen tickets will go to the restaurant's other printing devices.",
                "Confirm");
            if (!ok) return;

            // Release this computer's device slot first — under the token, which the logout
            // below destroys.
            await UnattendedPrinting.Unpair();

            TrayAgent.AllowClose();
            WsService.Stop();
            PrinterProbe.Stop();
            // Logout runs while ApiService.Token is still set; the token and current user are
            // cleared only afterwards.
            await ApiService.Logout();
            ApiService.Token = null;
            AuthService.CurrentUser = null;
            // The login window is shown before this one closes.
            new LoginWindow().Show();
            Close();
        }

        // ===== printer list =====================================================

        /// <summary>Copy what the background check observed onto the rows, and say what is
        /// known and when the next attempt is, without making a connection.</summary>
        private void ApplyProbeState()
        {
            foreach (var p in _printers)
            {
                if (!p.HasAddress)
                {
                    // A printer without an address is not checked.
                    p.Reachable = null;
                    p.ReachDetail = "";
                    continue;
                }

                var (reachable, detail) = PrinterProbe.StateFor(p.id);
                p.Reachable = reachable;
                // Example: unreachable with no detail and 7 seconds left gives "This computer
                // cannot reach this printer. Trying again in 7s."; a reachable or not-yet-known
                // (null) state gives an empty detail.
                p.ReachDetail = reachable == false
                    ? (detail.Length > 0
                        ? detail
                        : "This computer cannot reach this printer.") + NextAttemptLabel(PrinterProbe.SecondsUntilNextAttempt)
                    : "";
            }
        }

        /// <summary>
        /// Zero or negative means an attempt is due, so the label says "now" rather than "in 0s".
        /// </summary>
        private static string NextAttemptLabel(int secs) =>
            secs <= 0 ? " Trying again now." : $" Trying again in {secs}s.";

        // ===== printers ==============================================

        private async Task Load()
        {
            try
            {
                var settings = await ApiService.GetPrintSettings();
                // ApplyCatchUp runs before the printer fetch, so the settings still show if
                // GetPrinters then throws.
                _settings = settings ?? _settings;
                ApplyCatchUp();

                var list = await ApiService.GetPrinters();
                _printers = list ?? new List<PrinterInfo>();

                // Only enabled printers are handed on to be printed to.
                OrderPrinters.Replace(_printers.Where(p => p.enabled).Select(p => p.ToOrderPrinter()));

                // Applied before binding so new rows show reachability at once instead of after
                // the next tick.
                ApplyProbeState();
                // Clearing first makes the control drop its old items before the rebuilt list is
                // bound.
                PrinterList.ItemsSource = null;
                PrinterList.ItemsSource = _printers;
                TxtNoPrinters.IsVisible = _printers.Count == 0;
                // Example: three printers, two with an address, gives "2 of 3 set up".
                var withAddress = _printers.Count(p => p.HasAddress);
                TxtSub.Text = $"{withAddress} of {_printers.Count} set up · every printing device prints to them · " +
                              "tickets print automatically when an order reaches the kitchen";
            }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        private async void OnRefresh(object? s, RoutedEventArgs e) => await Load();

        /// <summary>
        /// A null printer opens the dialog for adding; OnPrinterSettings passes the row's printer
        /// to edit it.
        /// </summary>
        private async void OnAdd(object? s, RoutedEventArgs e) =>
            await OpenSetup(new PrinterSetupDialog(_printers, _settings.max_copies, null));

        private async void OnPrinterSettings(object? s, RoutedEventArgs e)
        {
            // The clicked button's Tag carries its row's PrinterInfo; any other sender is ignored.
            if (s is not Button { Tag: PrinterInfo p }) return;
            await OpenSetup(new PrinterSetupDialog(_printers, _settings.max_copies, p));
        }

        private async Task OpenSetup(PrinterSetupDialog dlg)
        {
            TxtError.IsVisible = false;
            // Only a true result reloads; a false result leaves the list as it is.
            var ok = await dlg.ShowDialog<bool>(DialogOwner);
            if (!ok) return;
            await Load();
        }

        // ===== find and forget ======================================================

        private async void OnFindPrinter(object? s, RoutedEventArgs e)
        {
            if (s is not Button { Tag: PrinterInfo p }) return;
            TxtError.IsVisible = false;
            // Same rule as OpenSetup: only a true dialog result reloads.
            if (!await new FindPrinterDialog(p).ShowDialog<bool>(DialogOwner)) return;
            await Load();
        }

        private async void OnRemove(object? s, RoutedEventArgs e)
        {
            if (s is not Button { Tag: PrinterInfo p }) return;
            var ok = await MessageDialog.Confirm(DialogOwner,
                $"Remove \"{p.name}\"? No device will print to it any more, and any ticket still waiting for it will be discarded.",
                "Confirm");
            if (!ok) return;
            try
            {
                // After the delete, Load rebuilds the list and OrderPrinters, so the removed
                // printer is no longer handed on.
                await ApiService.DeletePrinter(p.id);
                await Load();
            }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        // ===== catching the kitchen up =====================================

        private void ApplyCatchUp()
        {
            // Reset in finally so an exception while setting the toggle cannot leave later user
            // toggles ignored.
            _applyingCatchUp = true;
            try
            {
                TglCatchUp.IsChecked = _settings.catch_up_enabled;
            }
            finally { _applyingCatchUp = false; }

            PickupWindowPanel.IsEnabled = _settings.catch_up_enabled;
            // The boxes are filled only when empty, so values typed but not yet saved survive a
            // reload; OnSavePickupWindow overwrites them with the returned values.
            if (string.IsNullOrWhiteSpace(TxtPickupWindow.Text))
                TxtPickupWindow.Text = _settings.pickup_window_minutes.ToString();
            if (string.IsNullOrWhiteSpace(TxtPickupOrders.Text))
                TxtPickupOrders.Text = _settings.pickup_window_orders.ToString();

            // Spell the amounts out rather than parroting the limits.
            TxtPickupHint.Text = _settings.catch_up_enabled
                ? $"Between {WindowLabel(_settings.min_pickup_window_minutes)} and " +
                  $"{WindowLabel(_settings.max_pickup_window_minutes)}, and " +
                  $"{_settings.min_pickup_window_orders} to {_settings.max_pickup_window_orders} orders" +
                  (_settings.min_pickup_window_orders == 0 ? " (0 is the minutes alone)" : "") +
                  $". Whichever reaches further back is caught up. Currently {CurrentWindowLabel()}."
                : "Off — nothing is caught up. An order that could not print stays unprinted until " +
                  "somebody presses Force Kitchen Print on the manager's Orders page. One exception: " +
                  "an order placed while no printing device was connected still prints if one connects " +
                  $"within {WindowLabel(_settings.min_pickup_window_minutes)}, so a brief disconnection loses nothing.";
        }

        /// <summary>The current pick-up window, spelled out: "30 minutes, or the last
        /// 50 orders".</summary>
        private string CurrentWindowLabel()
        {
            var byTime = WindowLabel(_settings.pickup_window_minutes);
            // Example: 30 minutes and 50 orders gives "30 minutes or the last 50 orders"; 0 orders
            // gives "30 minutes" alone.
            return _settings.pickup_window_orders switch
            {
                0 => byTime,
                1 => $"{byTime} or the last order",
                var n => $"{byTime} or the last {n} orders",
            };
        }

        private async void OnCatchUpToggled(object? s, RoutedEventArgs e)
        {
            if (_applyingCatchUp) return;
            // An indeterminate (null) toggle counts as off; a state equal to the stored setting
            // sends nothing.
            var on = TglCatchUp.IsChecked ?? false;
            if (on == _settings.catch_up_enabled) return;
            TxtError.IsVisible = false;
            try
            {
                var updated = await ApiService.UpdatePrintSettings(catchUpEnabled: on);
                if (updated != null) _settings = updated;
            }
            catch (Exception ex) { ShowError(ex.Message); }
            // Runs after a failure too; _settings is then unchanged, so the toggle is set back to
            // the stored value.
            ApplyCatchUp();
        }

        private static string WindowLabel(int minutes)
        {
            // Examples: 45 gives "45 minutes", 90 gives "1 h 30 min", 120 gives "2 hours"; 0 and
            // negative values take the "minutes" branch.
            if (minutes == 1) return "1 minute";
            if (minutes < 60) return $"{minutes} minutes";
            var h = minutes / 60;
            var m = minutes % 60;
            return m == 0 ? (h == 1 ? "1 hour" : $"{h} hours") : $"{h} h {m} min";
        }

        private async void OnSavePickupWindow(object? s, RoutedEventArgs e)
        {
            TxtError.IsVisible = false;
            // Both boxes must parse as whole numbers before anything is sent; the values go to the
            // server as typed, with no range check here.
            if (!int.TryParse((TxtPickupWindow.Text ?? "").Trim(), out var minutes))
            {
                ShowError("Enter the pick-up window in minutes.");
                return;
            }
            if (!int.TryParse((TxtPickupOrders.Text ?? "").Trim(), out var orders))
            {
                ShowError("Enter how many of the last orders to catch up, as a whole number (0 for none).");
                return;
            }
            try
            {
                var updated = await ApiService.UpdatePrintSettings(pickupWindowMinutes: minutes, pickupWindowOrders: orders);
                if (updated != null)
                {
                    _settings = updated;
                    // Writes the returned values back so the boxes match the stored settings.
                    TxtPickupWindow.Text = updated.pickup_window_minutes.ToString();
                    TxtPickupOrders.Text = updated.pickup_window_orders.ToString();
                }
                ApplyCatchUp();
            }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        /// <summary>
        /// Shared by every handler; each action hides TxtError first, so a message stays until the
        /// next action.
        /// </summary>
        private void ShowError(string msg)
        {
            TxtError.Text = msg;
            TxtError.IsVisible = true;
        }
    }
}
