using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Ava.Pages;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava;

public partial class MainWindow : Window, IAppShell
{
    private Button? _activeNav;

    private static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(30);

    private static readonly HashSet<string> AllowedWithoutService = new()
    {
        "Dashboard", "Services"
    };

    // Pages a cashier is allowed to see. Anything else is routed back to Orders
    private static readonly HashSet<string> CashierPages = new()
    {
        "Orders", "OrderDetails", "Menu", "TakeAway", "Printers"
    };

    /// <summary>
    /// Starts as active so navigation is not blocked before the status arrives, or when loading it
    /// fails.
    /// </summary>
    private bool _serviceActive = true;

    private string _serviceStatus = "active";

    /// <summary>
    /// One shared view, so every OrdersPage built on navigation starts from the same state.
    /// </summary>
    private readonly OrdersView _ordersView = new();

    private readonly DispatcherTimer _syncTimer = new() { Interval = SyncInterval };

    /// <summary>
    /// MinValue makes the first sync run the repair straight away.
    /// </summary>
    private DateTime _historySyncDueUtc = DateTime.MinValue;

    private Action<string>? _onServiceStopped;

    private Action<string>? _onSessionClosed;

    private Action? _onLoginRefused;

    private bool _historySyncRunning;

    private bool _signedOut;
    private bool _leaveUnsaved;

    public MainWindow()
    {
        InitializeComponent();

        // Set before the first Navigate below, so anything built there already finds this window
        // as the current shell.
        AppShell.Current = this;
        DialogHost.RegisterRoot(this);

        TxtBrand.Text = "🍽 " + ApiService.WebsiteName;
        TxtUserName.Text = AuthService.CurrentUser?.name ?? "";

        TxtVersion.Text = "v" + AppVersion.Current;

        // The help bar's quit asks the same unsaved-changes question as leaving a page.
        HelpBar.MayQuit = () => MayLeavePage();

        // A session closed by the server signs out at once
        _onSessionClosed = notice => Dispatcher.UIThread.Post(() => SignOut(notice));
        ApiService.OnSessionClosed += _onSessionClosed;

        // A refused login while signed in is checked against the server, which ends the session if it no longer holds
        _onLoginRefused = () => _ = ConfirmSessionClosed();
        WsService.OnLoginRefused += _onLoginRefused;

        _ = LoadRestaurantName();
        _ = LoadServiceStatus();

        _ = ReportMyVersion();

        ApplyRole();

        // 0 when nobody is signed in; history, repair and the live connection are then all
        // skipped.
        long restaurantId = AuthService.CurrentUser?.restaurant_id ?? 0;

        OpenHistory(restaurantId);

        var startPage = string.IsNullOrEmpty(App.StartPage) ? "Dashboard" : App.StartPage;
        if (IsCashier && !CashierPages.Contains(startPage))
            startPage = "Orders";
        Navigate(startPage);

        // One sync right away, then one per tick every 30 minutes, always for the restaurant
        // captured here.
        _ = SyncLocalCopy(restaurantId);

        _syncTimer.Tick += (_, _) => _ = SyncLocalCopy(restaurantId);
        _syncTimer.Start();

        if (restaurantId != 0)
            WsService.Start(restaurantId);

        // The event can arrive off the UI thread, so the sign-out is posted to it.
        _onServiceStopped = notice => Dispatcher.UIThread.Post(() =>
        {
            SignOut(notice);
        });
        WsService.OnServiceStopped += _onServiceStopped;

        Closing += OnClosing;
    }

    // Asks before closing over unsaved changes, then releases the background services
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Asks whether to close first, before closing anything. A close triggered from sign-out already asked there
        if (!_leaveUnsaved && !e.IsProgrammatic && e.CloseReason == WindowCloseReason.WindowClosing
            && HoldsUnsavedChanges)
        {
            // Cancelled before the await, because the handler returns at the first await and the
            // close would otherwise go ahead.
            e.Cancel = true;

            if (!await MayLeavePage())
                return;

            // The repeated Close re-enters this handler, skips the question and releases the
            // services below.
            _leaveUnsaved = true;
            Close();
            return;
        }

        // The services' events would otherwise keep calling into this closed window.
        WsService.OnServiceStopped -= _onServiceStopped;
        ApiService.OnSessionClosed -= _onSessionClosed;
        WsService.OnLoginRefused -= _onLoginRefused;
        WsService.Stop();
        _syncTimer.Stop();
        LocalDbService.Close();
    }

    private void OpenHistory(long restaurantId)
    {
        if (restaurantId <= 0)
            return;

        try
        {
            HistoryLocation.Open(restaurantId, AuthService.CurrentUser?.restaurant_url ?? "");
        }
        catch (Exception ex)
        {
            LocalDbService.Close();

            // Without the local copy the program can still take orders
            // But the past 90 days and the statistics stay empty, so they have to be told
            var reason = ex.Message;

            // Shown once the window is open, since the constructor runs before there is a window
            // to own the dialog.
            Opened += async (_, _) =>
                await MessageDialog.Info(this, "This computer's order history for the restaurant could not be opened, "
                    + $"so orders older than the server's 90 days and the statistics are not shown:\n\n{reason}",
                    "Order history");
        }
    }

    // Runs in the background while signed in; nothing waits on it
    private async Task SyncLocalCopy(long restaurantId)
    {
        try
        {
            // Both syncs run every time. Their failures are dropped so the history repair below
            // can still run.
            await Task.WhenAll(
                LocalDbService.SyncOrders(restaurantId),
                LocalDbService.SyncServed(restaurantId));
        }
        catch { }

        // The running flag stops a tick from starting a second repair while one is still going.
        // The repair returns when it is next due.
        if (_signedOut || restaurantId <= 0 || _historySyncRunning || DateTime.UtcNow < _historySyncDueUtc)
            return;

        _historySyncRunning = true;

        try
        {
            _historySyncDueUtc = await HistoryRepair.RunIfDue(restaurantId);
        }
        catch { }
        finally
        {
            _historySyncRunning = false;
        }
    }

    // Triggered by a refused login while signed in. The session check ends the session if it no longer holds
    private static async Task ConfirmSessionClosed()
    {
        try { await ApiService.CheckSession(); } catch { }
    }

    // Tells the server which version of the program is running
    private async Task ReportMyVersion()
    {
        try { await ApiService.ReportDesktopVersion(AppVersion.Current); } catch { }
    }

    private async Task LoadRestaurantName()
    {
        try
        {
            var restaurant = await ApiService.GetRestaurant();
            // On null the name, address and banners keep whatever they last showed.
            if (restaurant == null) return;

            TxtRestaurantName.Text = restaurant.name;
            TxtRestaurantUrl.Text = restaurant.restaurant_url;
            PanelRestaurantUrl.IsVisible = !string.IsNullOrEmpty(restaurant.restaurant_url);

            // A cashier can't act on any of this, so we don't draw the attention to them
            if (IsCashier) return;

            // The banner is shown only when the flag is set and there is a message. Either one
            // missing hides it again.
            if (restaurant.payment_warning && !string.IsNullOrEmpty(restaurant.payment_warning_msg))
            {
                TxtPaymentWarning.Text = restaurant.payment_warning_msg;
                PaymentWarningBanner.IsVisible = true;
            }
            else
            {
                PaymentWarningBanner.IsVisible = false;
            }

            if (restaurant.credits_warning && !string.IsNullOrEmpty(restaurant.credits_warning_msg))
            {
                TxtCreditsWarning.Text = restaurant.credits_warning_msg;
                CreditsWarningBanner.IsVisible = true;
            }
            else
            {
                CreditsWarningBanner.IsVisible = false;
            }
        }
        catch { }
    }

    private async void OnBannerPayInvoice(object? sender, RoutedEventArgs e)
    {
        // The banner asks about unsaved menu changes before leaving, like the sidebar does.
        if (!await MayLeavePage()) return;
        Navigate("Invoices");
    }

    public void RefreshServiceStatus()
    {
        _ = LoadServiceStatus();
        _ = LoadRestaurantName();
    }

    private async Task LoadServiceStatus()
    {
        try
        {
            var full = await ApiService.GetServiceFull();
            _serviceStatus = full?.status ?? "none";
            // A missing reply counts as "none". "none" and "inactive" block, and any other status
            // counts as active, for example "trial".
            _serviceActive = _serviceStatus != "none" && _serviceStatus != "inactive";
        }
        catch { }
    }

    // ── Navigation ────────────────────────────────────────────

    public void Navigate(string page, object? param = null, string backPage = "Orders")
    {
        // Keeps a cashier off the pages outside their role
        if (IsCashier && !CashierPages.Contains(page))
            page = "Orders";

        // OrderDetails needs param to be a string and fails on anything else. Unknown names get a
        // NotPortedPage with Dashboard highlighted.
        UserControl view = page switch
        {
            "Dashboard" => new DashboardPage(),
            "Menu"      => new MenuPage(),
            "Tables"    => new TablesPage(),
            "TakeAway"  => new TakeAwayPage(),
            "Invoices"  => new InvoicePage(),
            "Credits"   => new CreditsPage(),
            "Services"  => new ServicesPage(),
            "Orders"       => new OrdersPage(_ordersView),
            "Stat"         => new StatPage(),
            "Staff"        => new StaffPage(),
            "Printers"     => new ReceiptPrintersPage(),
            "OrderDetails" => new OrderDetailsPage((string)param!, backPage),
            _              => new NotPortedPage(page),
        };

        view.Tag = this;
        ContentArea.Content = view;

        HighlightNav(page, backPage);
    }

    private void HighlightNav(string page, string backPage = "Orders")
    {
        _activeNav?.Classes.Remove("active");

        // OrderDetails lights the button of the page it returns to, so opened from the Dashboard
        // it keeps Dashboard lit.
        _activeNav = page switch
        {
            "Dashboard" => BtnDashboard,
            "Orders" => BtnOrders,
            "OrderDetails" => backPage == "Dashboard" ? BtnDashboard : BtnOrders,
            "Menu" => BtnMenu,
            "Tables" => BtnTables,
            "Staff" => BtnStaff,
            "Printers" => BtnPrinters,
            "TakeAway" => BtnTakeAway,
            "Stat" => BtnStat,
            "Services" => BtnServices,
            "Credits" => BtnCredits,
            "Invoices" => BtnInvoices,
            _ => BtnDashboard,
        };

        if (!_activeNav.Classes.Contains("active"))
            _activeNav.Classes.Add("active");
    }

    // ── Role ─────────────────────────────────────────────────

    private static bool IsCashier => AuthService.CurrentUser?.role == "cashier";

    private void ApplyRole()
    {
        // Only the label and the hidden buttons change here. Navigate still turns a cashier back
        // from other pages.
        if (!IsCashier) return;

        TxtRole.Text = "Cashier";

        // The only buttons that are hidden go one by one, so any new item needs a line added here
        BtnDashboard.IsVisible = false;
        BtnTables.IsVisible    = false;
        BtnStat.IsVisible      = false;
        BtnStaff.IsVisible     = false;
        BtnServices.IsVisible  = false;
        BtnCredits.IsVisible   = false;
        BtnInvoices.IsVisible  = false;
    }

    // ── Events ────────────────────────────────────────────────

    // Only the Menu page keeps changes that the other pages don't
    private bool HoldsUnsavedChanges => ContentArea.Content is MenuPage { HasUnsavedChanges: true };

    // A yes/no asker for leaving a page that has changes that would be thrown away, but only when there are any
    private async Task<bool> MayLeavePage()
    {
        if (!HoldsUnsavedChanges) return true;

        var dlg = new ConfirmDialog("Unsaved changes",
            "You have unsaved changes. If you leave this page, your changes will be lost.",
            "Leave Without Saving", "Stay", isDanger: true);
        await dlg.ShowDialog(this);

        return dlg.Confirmed;
    }

    private async void NavClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string page)
            return;

        // Only the sidebar checks the service. Navigate called directly does not.
        if (!_serviceActive && !AllowedWithoutService.Contains(page))
        {
            // "inactive" gets the subscribe text. "none", and a failed load, get the trial text.
            string msg = _serviceStatus == "inactive"
                ? "Your service is inactive. Please go to the Services page to subscribe service."
                : "You have not started service. Please go to the Services page to start your 30-day free trial.";

            var dlg = new ConfirmDialog("Service Unavailable", msg, "Go to Services", "Close", isDanger: false);
            await dlg.ShowDialog(this);

            if (dlg.Confirmed && await MayLeavePage())
                Navigate("Services");
            return;
        }

        if (!await MayLeavePage()) return;
        Navigate(page);
    }

    private async void OnLogout(object? sender, RoutedEventArgs e)
    {
        // While unsaved changes exist, leaving has to be confirmed with their consequence in it, instead of a plain sign-out
        if (HoldsUnsavedChanges)
        {
            if (!await MayLeavePage()) return;
        }
        else
        {
            var dlg = new ConfirmDialog("Sign Out", "Are you sure you want to sign out?", "Confirm", "Cancel", isDanger: false);
            await dlg.ShowDialog(this);
            if (!dlg.Confirmed) return;
        }

        SignOut();
    }

    // notice is shown on the login screen when the session ends on its own
    private void SignOut(string? notice = null)
    {
        // The session-closed and service-stopped events can both fire, so this runs only once.
        if (_signedOut)
            return;
        _signedOut = true;

        ApiService.Logout();
        AuthService.Logout();
        var login = new LoginWindow();
        if (!string.IsNullOrWhiteSpace(notice))
            login.ShowNotice(notice);
        login.Show();
        // This close is programmatic, so OnClosing asks nothing and just releases the services.
        Close();
    }
}
