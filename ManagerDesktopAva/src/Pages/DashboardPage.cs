/*
 * Shows the restaurant manager's dashboard by starting four API requests together and applying
 * each result to its own panels. Failures are handled one by one: a restaurant error is shown to
 * the user, while the other failures leave their panels as they were. Today's orders are kept in a
 * field, so the three order-stat buttons can filter them locally and toggle a list, and picking a
 * row opens that order's details. A separate request fills the history summary for the period
 * picked in the combo box, and the copy buttons put the stored URLs on the clipboard with a brief
 * confirmation.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManagerDesktop.Ava.Pages;
public partial class DashboardPage : UserControl
{
    /// <summary>
    /// Both stay empty until a restaurant loads, and CopyAndConfirm then does nothing.
    /// </summary>
    private string _menuUrl = "";
    private string _restaurantUrl = "";
    /// <summary>
    /// Replaced only when the orders request succeeds; otherwise every filter shows the empty
    /// panel.
    /// </summary>
    private List<Order> _todayOrders = new();
    /// <summary>
    /// Tag of the pressed stat button, or null while no order list is open.
    /// </summary>
    private string? _activeFilter;
    private static readonly int[] HistoryPeriods = { 30, 90, 365 };
    /// <summary>
    /// Stays false while the combo box is being filled, so a selection change raised by setting
    /// SelectedIndex does not start a second load alongside the constructor's.
    /// </summary>
    private bool _historyReady;
    private Button[] _orderBtns;

    public DashboardPage()
    {
        InitializeComponent();
        // Collected so ResetBtnStyles can clear the "active" class from all three.
        _orderBtns = new[] { BtnInProgress, BtnComplete, BtnPaid };
        TxtSub.Text = "Welcome back, " + AuthService.CurrentUser?.name;
        FillHistoryPeriods();
        // Neither task is awaited, so exceptions must not escape them; both methods catch their
        // own failures.
        _ = Load();
        _ = LoadHistory();
    }

    private async Task Load()
    {
        // All four requests start before any await, so they run at the same time and the awaits
        // below only collect the results.
        var restTask = ApiService.GetRestaurant();
        var svcTask = ApiService.GetServiceFull();
        var statsTask = ApiService.GetDashboardStats();
        var ordersTask = ApiService.GetOrdersToday();

        Restaurant? rest = null;
        string? restErr = null;
        // A null result counts as "Not authenticated"; an exception with an empty message falls
        // back to a generic text.
        try { rest = await restTask; if (rest == null) restErr = "Not authenticated"; }
        catch (Exception ex) { restErr = string.IsNullOrEmpty(ex.Message) ? "Failed to load" : ex.Message; }

        ServiceInfoFull? svc = null;
        // A failure here leaves null, which ApplyService treats as no status.
        try { svc = await svcTask; } catch { }

        DashboardStats? stats = null;
        try { stats = await statsTask; } catch { }

        List<Order>? orders = null;
        try { orders = await ordersTask; } catch { }

        ApplyRestaurant(rest, restErr);
        // Runs even without a restaurant, so the status panels still update.
        ApplyService(rest, svc);
        if (stats != null) ApplyStats(stats);
        if (orders != null)
        {
            _todayOrders = orders;
            // Refreshes a list the user opened before the orders arrived.
            if (_activeFilter != null) ApplyFilter(_activeFilter);
        }
    }

    private void ApplyRestaurant(Restaurant? rest, string? error)
    {
        TxtMenuLoading.IsVisible = false;
        if (rest == null)
        {
            TxtMenuError.Text = "Error: " + error;
            TxtMenuError.IsVisible = true;
            return;
        }
        TxtRestaurantName.Text = rest.name;
        _restaurantUrl = rest.restaurant_url;
        TxtRestaurantUrl.Text = rest.restaurant_url;
        PanelHeaderRestaurant.IsVisible = true;

        _menuUrl = PublicUrls.Store(rest.restaurant_url);
        TxtMenuUrl.Text = _menuUrl;
        PanelMenuLink.IsVisible = true;
    }

    private void ApplyService(Restaurant? rest, ServiceInfoFull? svc)
    {
        // Example: verified with status "none" shows PanelNotStarted and hides the content; with
        // no restaurant and no service, the status is null and the content is shown.
        bool verified = rest?.email_verified ?? false;
        string? status = svc?.status;

        PanelEmailUnverified.IsVisible = rest != null && !rest.email_verified;
        PanelNotStarted.IsVisible = verified && status == "none";
        PanelInactive.IsVisible = verified && status == "inactive";
        PanelContent.IsVisible =
            (rest == null || rest.email_verified) &&
            status != "none" &&
            status != "inactive";

        if (svc != null && svc.ShowServiceStopBanner)
        {
            // The stop time is converted to local display form, or shows a dash when it is absent.
            TxtServiceStopAt.Text = FormatUtc(svc.ServiceStopAt);
            PanelServiceStop.IsVisible = true;
        }
        else
        {
            PanelServiceStop.IsVisible = false;
        }
    }

    private void ApplyStats(DashboardStats stats)
    {
        StatWaiting.Text = stats.item_waiting.ToString();
        StatCooking.Text = stats.item_cooking.ToString();
        StatItemReady.Text = stats.item_ready.ToString();
        StatDelivering.Text = stats.item_delivering.ToString();
        StatServed.Text = stats.item_served.ToString();
        StatInProgress.Text = stats.order_in_progress.ToString();
        StatComplete.Text = stats.order_complete.ToString();
        StatPaid.Text = stats.order_paid.ToString();
        StatRevPending.Text = CurrencyUtil.FormatCents(stats.revenue_pending);
        StatRevPaid.Text = CurrencyUtil.FormatCents(stats.revenue_paid);
    }

    private void FillHistoryPeriods()
    {
        foreach (var days in HistoryPeriods)
        {
            CboHistory.Items.Add(new ComboBoxItem { Content = $"Last {days} days", Tag = days });
        }
        CboHistory.SelectedIndex = 0;
        _historyReady = true;
    }

    private async void OnHistoryPeriodChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_historyReady) return;
        await LoadHistory();
    }

    private async Task LoadHistory()
    {
        // The Tag holds a boxed int; with no selection the first period, 30 days, is used.
        int days = (CboHistory.SelectedItem as ComboBoxItem)?.Tag as int? ?? HistoryPeriods[0];
        try
        {
            var resp = await ApiService.GetOrderDailyStats(days);
            // A null response sums to zeros instead of failing.
            var rows = resp?.days ?? new List<DailyStatsRow>();
            HistOrders.Text = rows.Sum(d => d.orders).ToString();
            HistCancelled.Text = rows.Sum(d => d.orders_cancelled).ToString();
            HistRevenue.Text = CurrencyUtil.FormatCents(rows.Sum(d => d.revenue_cents));
            HistDishes.Text = rows.Sum(d => d.dishes).ToString();
        }
        catch
        {
            HistOrders.Text = HistCancelled.Text = HistRevenue.Text = HistDishes.Text = "—";
        }
    }

    private static string FormatUtc(string? utc)
    {
        if (string.IsNullOrEmpty(utc)) return "—";
        // A timestamp without a zone is read as UTC and kept in UTC; text that cannot be parsed is
        // shown as it is.
        if (!DateTime.TryParse(utc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal |
            System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
            return utc;
        return TimeZoneUtil.Format(dt, "yyyy-MM-dd HH:mm:ss");
    }

    private void OnOrderStatClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        string? filter = btn.Tag as string;

        // Pressing the active button again closes the list instead of reloading it.
        if (_activeFilter == filter)
        {
            _activeFilter = null;
            ResetBtnStyles();
            OrderListPanel.IsVisible = false;
            return;
        }

        _activeFilter = filter;
        ResetBtnStyles();
        btn.Classes.Add("active");
        ApplyFilter(filter);
        OrderListPanel.IsVisible = true;
    }

    private void ApplyFilter(string? filter)
    {
        // Timeout counts as complete, not in progress, and "paid" checks only payment_status, so
        // an unfinished paid order shows under both. An unknown tag gives an empty list.
        IEnumerable<Order> q = filter switch
        {
            "in_progress" => _todayOrders.Where(o => o.status != "completed" && o.status != "cancelled" && o.status != "timeout"),
            "complete"    => _todayOrders.Where(o => o.status == "completed" || o.status == "timeout"),
            "paid"        => _todayOrders.Where(o => o.payment_status == "paid"),
            _             => Enumerable.Empty<Order>(),
        };
        // The query is run once, so the count and the grid see the same items.
        var list = q.ToList();

        OrderListTitle.Text = filter switch
        {
            "in_progress" => "In Progress Orders",
            "complete"    => "Complete Orders",
            "paid"        => "Paid Orders",
            _             => "Orders",
        };
        OrderListCount.Text = $"{list.Count} orders";
        GridOrders.ItemsSource = list;
        GridOrders.IsVisible = list.Count > 0;
        PanelEmpty.IsVisible = list.Count == 0;
    }

    private void ResetBtnStyles()
    {
        foreach (var b in _orderBtns) b.Classes.Remove("active");
    }

    private void OnOrderSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (GridOrders.SelectedItem is Order order)
        {
            // Clearing the selection lets the same order be picked again later; the
            // SelectionChanged this raises finds no Order and does nothing.
            GridOrders.SelectedItem = null;
            AppShell.For(this)?.Navigate("OrderDetails", order.order_id, "Dashboard");
        }
    }

    private void OnCopyUrl(object? sender, RoutedEventArgs e)
    {
        _ = CopyAndConfirm(_menuUrl, BtnCopy);
    }

    private void OnCopyRestaurantUrl(object? sender, RoutedEventArgs? e)
    {
        _ = CopyAndConfirm(_restaurantUrl, BtnCopyRestaurantUrl);
    }

    private async Task CopyAndConfirm(string text, Button btn)
    {
        if (string.IsNullOrEmpty(text)) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return;
        await clipboard.SetTextAsync(text);
        btn.Content = "✓ Copied";
        // Each copy starts its own two-second timer, which sets the caption back to "Copy" and
        // then stops itself.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) => { btn.Content = "Copy"; timer.Stop(); };
        timer.Start();
    }

    private void OnOpenMenu(object? sender, RoutedEventArgs e)
    {
        UrlLauncher.Open(this, _menuUrl);
    }

    private void OnGoToServices(object? sender, RoutedEventArgs e)
    {
        // Opens the Services page and passes "Orders" as the page to return to.
        AppShell.For(this)?.Navigate("Services", null, "Orders");
    }
}
