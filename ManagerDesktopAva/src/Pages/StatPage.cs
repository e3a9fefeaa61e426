/*
 * Draws two bar charts from local statistics, one for the whole restaurant and one for a chosen
 * menu item, and keeps them in step with the period and metric buttons. On construction it fills
 * the item list and draws from the local store, then syncs orders for the current restaurant and
 * draws again; Refresh repeats only the sync-and-draw half. Every query goes through ReadLocal on
 * a thread-pool task, and each chart render claims a version number first so that only the newest
 * result reaches the screen. Button highlighting is rebuilt from _period and _metric whenever
 * Render starts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Pages
{
    /// <summary>
    /// Statistics page backed by the local offline database.
    ///
    /// Time stats are drawn as bar charts: the first chart
    /// shows orders/income across the whole restaurant, the second
    /// shows the same metric for one selected menu item.
    ///
    /// All data is read from the local database — never from the
    /// server — so the page works without connection. Refresh syncs
    /// local data first, then re-renders.
    /// </summary>
    public partial class StatPage : UserControl
    {
        /// <summary>
        /// Both fields are compared against these literals for button styling and passed unchanged
        /// to the LocalDbService queries.
        /// </summary>
        private string _period = "week";    // week | month | year
        private string _metric = "orders";  // orders | income

        // generation counters — guard against a slow query finishing
        // after a newer render has already been requested
        private int _overallVersion;
        private int _itemVersion;

        public StatPage()
        {
            InitializeComponent();
            SetPeriodStyles();
            SetMetricStyles();
            RenderItemChart();
            // The task is discarded so the constructor returns without waiting on the database.
            _ = LoadThenSync();
        }

        // paint the local data straight away, then sync from the
        // backend once
        private async Task LoadThenSync()
        {
            await LoadItemNames();
            await Render();
            await SyncThenRender();
        }

        private async Task SyncThenRender()
        {
            await LocalDbService.SyncOrders(RestaurantId);
            await LoadItemNames();   // menu may have changed
            await Render();
        }

        /// <summary>
        /// Falls back to 0 when no user is signed in, and the queries still run with that id.
        /// </summary>
        private static long RestaurantId => AuthService.CurrentUser?.restaurant_id ?? 0;

        private async Task LoadItemNames()
        {
            long rid = RestaurantId;
            var names = await ReadLocal(() => LocalDbService.GetMenuItemNames(rid))
                        ?? new List<string>();
            // The placeholder sits at index 0, and RenderItemChart treats any entry starting with
            // "--" as no selection.
            var items = new List<string> { "-- Select item --" };
            items.AddRange(names);

            string prev = CboItem.SelectedItem as string;
            CboItem.ItemsSource = items;
            // Restores the previous choice if it survives the reload. For example, "Soup" at index
            // 3 stays selected, while a removed item (-1) or the placeholder (0, which fails idx >
            // 0) falls back to index 0.
            int idx = prev == null ? -1 : items.IndexOf(prev);
            CboItem.SelectedIndex = idx > 0 ? idx : 0;
        }

        private async Task Render()
        {
            SetPeriodStyles();
            SetMetricStyles();
            // The two charts query in parallel, and each has its own counter, so a newer overall
            // render never discards an item result.
            await Task.WhenAll(RenderOverall(), RenderItemChart());
        }

        private async Task RenderOverall()
        {
            // The counter is bumped before the await. If a period click starts call 4 while call 3
            // is still reading, call 3 returns at the check below without touching the chart.
            int version = ++_overallVersion;
            long rid = RestaurantId;
            // Copied before awaiting so the query uses the settings as they were when the call
            // began.
            string period = _period, metric = _metric;

            var data = await ReadLocal(
                    () => LocalDbService.GetOverallStats(rid, period, metric))
                       ?? new List<StatBar>();
            if (version != _overallVersion) return;

            OverallChart.ItemsSource = data;
            bool has = data.Count > 0;
            ScrollOverall.IsVisible = has;
            TxtOverallEmpty.IsVisible = !has;
        }

        private async Task RenderItemChart()
        {
            // Bumped even on the placeholder path, so clearing the selection also voids any item
            // query still running.
            int version = ++_itemVersion;

            string selected = CboItem.SelectedItem as string;
            if (selected == null || selected.StartsWith("--"))
            {
                ItemChart.ItemsSource = null;
                ScrollItem.IsVisible = false;
                TxtItemEmpty.Text = "Select a menu item to see its statistics";
                TxtItemEmpty.IsVisible = true;
                return;
            }

            long rid = RestaurantId;
            string period = _period, metric = _metric;

            var data = await ReadLocal(
                    () => LocalDbService.GetMenuItemStats(rid, selected, period, metric))
                       ?? new List<StatBar>();
            if (version != _itemVersion) return;

            ItemChart.ItemsSource = data;
            bool has = data.Count > 0;
            ScrollItem.IsVisible = has;
            TxtItemEmpty.Text = "No data for this item in the selected period";
            TxtItemEmpty.IsVisible = !has;
        }

        /// <summary>
        /// Runs the read off the UI thread and turns any exception into null. Callers replace null
        /// with an empty list, so a failed read shows the empty-state text.
        /// </summary>
        private static async Task<T> ReadLocal<T>(System.Func<T> read) where T : class
        {
            try { return await Task.Run(read); }
            catch { return null; }
        }

        private void OnRefresh(object s, RoutedEventArgs e) => _ = SyncThenRender();
        private void OnItemChanged(object s, SelectionChangedEventArgs e) => _ = RenderItemChart();

        // keep the newest bar in view as data loads or period changes
        private void OnChartScrollChanged(object s, ScrollChangedEventArgs e)
        {
            // Reacts only when the content width changes, not when the user scrolls. The infinite
            // horizontal offset moves the view to the right end.
            if (e.ExtentDelta.X != 0 && s is ScrollViewer sv)
                sv.Offset = new Avalonia.Vector(double.PositiveInfinity, sv.Offset.Y);
        }

        private void OnPeriodWeek(object s, RoutedEventArgs e)  => SetPeriod("week");
        private void OnPeriodMonth(object s, RoutedEventArgs e) => SetPeriod("month");
        private void OnPeriodYear(object s, RoutedEventArgs e)  => SetPeriod("year");

        private void SetPeriod(string period)
        {
            _period = period;
            _ = Render();
        }

        private void OnMetricOrders(object s, RoutedEventArgs e) { _metric = "orders"; _ = Render(); }
        private void OnMetricIncome(object s, RoutedEventArgs e) { _metric = "income"; _ = Render(); }

        private void SetPeriodStyles()
        {
            Active(BtnWeek,  _period == "week");
            Active(BtnMonth, _period == "month");
            Active(BtnYear,  _period == "year");
        }

        private void SetMetricStyles()
        {
            Active(BtnMetricOrders, _metric == "orders");
            Active(BtnMetricIncome, _metric == "income");
        }

        private static void Active(Button btn, bool active)
        {
            // Removes the opposite class and adds the wanted one only if it is absent, so repeated
            // calls never stack duplicates. For example, active=true drops "ghost" and ensures
            // "accent".
            btn.Classes.Remove(active ? "ghost" : "accent");
            if (!btn.Classes.Contains(active ? "accent" : "ghost"))
                btn.Classes.Add(active ? "accent" : "ghost");
        }
    }
}
