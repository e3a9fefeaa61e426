/*
 * Each test starts the stub server and places customer orders through its HTTP routes with chosen
 * creation times. It then signs in or syncs directly, and reads LocalDbService and the pages'
 * controls. Waiting goes through Until, which pumps the UI thread and fails if a handler threw.
 * Folder choices come from the fake picker, which answers with Pick.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ManagerDesktop.Ava;
using ManagerDesktop.Ava.Pages;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using Xunit;
using Order = ManagerDesktop.Models.Order;

namespace ManagerDesktop.Tests;

// This computer's order history: the first sync, the checksum repair, the listing without the
// server, the history folder, and the statistics drawn from it.
public sealed class HistoryJobsTests : JobsTestBase
{
    /// <summary>
    /// Until waits up to 15 seconds here instead of the base's 10, and pickers replaces the main
    /// window's storage provider after sign-in.
    /// </summary>
    public HistoryJobsTests() : base(patience: 15, pickers: true) { }

    [AvaloniaFact]
    public async Task FirstSyncFillsTheHistoryAndTheOrdersPageListsItWithTheServerDown()
    {
        await StartStub();
        // One order 2 days back and one 200 days back, so the sync is shown to bring in old orders
        // as well as recent ones.
        var recent = await Place("item-soup", 1, DateTime.UtcNow.AddDays(-2));
        var old = await Place("item-curry", 1, DateTime.UtcNow.AddDays(-200));
        await SignIn(cashier: true);
        await Until(() => LocalDbService.GetOrder(recent) != null && LocalDbService.GetOrder(old) != null);

        // With the server stopped, the Orders page can only list from the local database; recent
        // comes before old, newest first.
        await Stub.StopAsync();
        OnUi(() => Main.Navigate("Orders"));
        var page = (OrdersPage)Main.ContentArea.Content!;
        await Until(() => page.TxtCount.Text?.Contains("The server did not answer") == true);
        Assert.Equal(new[] { recent, old }, ((List<Order>)page.OrderList.ItemsSource!).Select(o => o.order_id));
    }

    // A row the watermark sync passed over (committed late) and a row changed behind it: the
    // day's checksum differs, and only those two rows of the day are fetched.
    [Fact]
    public async Task RepairFetchesOnlyTheRowsTheDayChecksumsShowMissing()
    {
        await StartStub();
        // Signs in through the API without any window and opens this restaurant's history file, so
        // SyncOrders writes into it.
        var user = (await ApiService.Login("manager@example.com", "manager-pass"))!;
        ApiService.Token = user.token;
        HistoryLocation.Open(user.restaurant_id, user.restaurant_url);
        // Noon three days back, so all three orders, placed up to ten minutes apart, fall on one
        // UTC day and share one day checksum.
        var day = DateTime.UtcNow.Date.AddDays(-3).AddHours(12);
        var kept = await Place("item-soup", 1, day);
        var changed = await Place("item-burger", 1, day.AddMinutes(5));
        await LocalDbService.SyncOrders(user.restaurant_id);
        var missed = await Place("item-curry", 1, day.AddMinutes(10));
        // Under the stub's lock, both rows get an updated_at of an hour ago, behind what the first
        // sync already read, and changed is cancelled; so the next watermark sync picks up
        // neither.
        lock (Stub.State.Gate)
        {
            foreach (var o in Stub.State.Orders.Where(o => o.order_id == missed || o.order_id == changed))
                o.updated_at = DateTime.UtcNow.AddHours(-1);
            Stub.State.Orders.Single(o => o.order_id == changed).status = "cancelled";
        }
        // Clears the throttle so the second sync actually runs; it still misses the late row.
        LocalDbService.ResetSyncThrottleForTests();
        await LocalDbService.SyncOrders(user.restaurant_id);
        Assert.Null(LocalDbService.GetOrder(missed));

        var r = await HistoryRepair.Run(user.restaurant_id);
        // One day repaired and exactly two orders fetched, missed and changed; kept is left as it
        // was.
        Assert.Equal((1, 2), (r.DaysRepaired, r.OrdersFetched));
        Assert.NotNull(LocalDbService.GetOrder(missed));
        Assert.Equal("cancelled", LocalDbService.GetOrder(changed)!.status);
        Assert.NotNull(LocalDbService.GetOrder(kept));
    }

    // "Use the one there" takes the history already in the folder; "Replace it" puts this
    // computer's there and keeps the old file beside it.
    [AvaloniaFact]
    public async Task HistoryLocationUsesOrReplacesTheHistoryAlreadyThere()
    {
        await StartStub();
        var first = await Place("item-soup", 1);
        await SignIn(cashier: true);
        await Until(() => LocalDbService.GetOrder(first) != null);
        // The copy into there is made before the second order is synced, so that copy lacks it.
        var home = LocalDbService.DatabasePath;
        var there = Directory.CreateDirectory(Path.Combine(Temp, "there")).FullName;
        File.Copy(home, Path.Combine(there, Path.GetFileName(home)));
        var second = await Place("item-burger", 1);
        LocalDbService.ResetSyncThrottleForTests();
        await LocalDbService.SyncOrders(LocalDbService.RestaurantId);
        // No later sync may bring the second order into the folder chosen below.
        await Stub.StopAsync();
        var page = (OrdersPage)Main.ContentArea.Content!;

        // Sets the picker's answer, clicks the history-location button and answers the dialog
        // asking about the history already in the chosen folder, then closes the message shown
        // afterwards.
        async Task Choose(string folder, bool useTheOneThere)
        {
            Pick = folder;
            Click(page.BtnHistoryLocation);
            var ask = await Shown<ConfirmDialog>();
            Assert.Equal(("Use the one there", "Replace it"), ((string?)ask.BtnYes.Content, (string?)ask.BtnNo.Content));
            Click(useTheOneThere ? ask.BtnYes : ask.BtnNo);
            (await Shown<ManagerDesktop.Ava.Dialogs.MessageDialogView>()).Close(true);
        }

        await Choose(there, useTheOneThere: true);
        Assert.StartsWith(there, LocalDbService.DatabasePath);
        // Using the copy there means the second order, synced only into the home file, is absent.
        Assert.Null(LocalDbService.GetOrder(second));

        // Back to home with Replace it: the history in use is put there, so the second order is
        // still absent, and home's previous file is kept once under a .replaced- name.
        await Choose(Path.GetDirectoryName(home)!, useTheOneThere: false);
        Assert.Equal(home, LocalDbService.DatabasePath);
        Assert.Null(LocalDbService.GetOrder(second));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(home)!, "*.replaced-*"));
    }

    [AvaloniaFact]
    public async Task StatisticsShowOrdersAndIncomeByPeriodOverallAndPerDish()
    {
        await StartStub();
        await Post("/_test/service", new { status = "active" });
        // One order 400 days back and two orders 2 days back, each at noon UTC of its day.
        var (old, recent) = (DateTime.UtcNow.Date.AddDays(-400).AddHours(12), DateTime.UtcNow.Date.AddDays(-2).AddHours(12));
        var ids = new[]
        {
            await Place("item-burger", 2, old), await Place("item-soup", 2, recent),
            await Place("item-curry", 1, recent.AddMinutes(30), paid: false),
        };
        await SignIn(cashier: false);
        await Until(() => ids.All(id => LocalDbService.GetOrder(id) != null));
        Click(Main.BtnStat);
        var stat = (StatPage)Main.ContentArea.Content!;

        static StatBar[] Bars(ItemsControl chart) => (chart.ItemsSource as List<StatBar>)?.ToArray() ?? [];
        // Order counts give 1 for the old burger order and 2 for the recent soup and the unpaid
        // curry, so unpaid orders still count as orders.
        await Until(() => Bars(stat.OverallChart).Select(b => b.Value).SequenceEqual(new double[] { 1, 2 }));
        Click(stat.BtnMetricIncome);
        var labels = Array.Empty<string>();
        // For each period, the loop waits for labels that differ from the previous period's, so
        // values still showing from the last period are not taken as this one's.
        foreach (var period in new[] { stat.BtnWeek, stat.BtnMonth, stat.BtnYear })
        {
            var before = labels;
            Click(period);
            // Income leaves out the unpaid curry: 25 for the old order and 13 for the recent soup,
            // the same totals whichever period groups them.
            await Until(() => Bars(stat.OverallChart) is var bars && !(labels = bars.Select(b => b.Label).ToArray()).SequenceEqual(before)
                && bars.Select(b => b.Value).SequenceEqual(new double[] { 25, 13 }));
        }
        // After the year button the labels are the two years, taken in the restaurant's time zone.
        Assert.Equal(new[] { TimeZoneUtil.ToRestaurant(old).Year.ToString(), TimeZoneUtil.ToRestaurant(recent).Year.ToString() }, labels);

        stat.CboItem.SelectedItem = "Burger";
        // Only the old order had burgers, so the item chart has one bar of 25.
        await Until(() => Bars(stat.ItemChart).Select(b => b.Value).SequenceEqual(new double[] { 25 }));
    }
}
