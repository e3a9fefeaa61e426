/*
 * Drives the dashboard, orders list, kitchen printing and order details pages headlessly, after
 * signing in through the real sign-in window against Stub's server. Each test places orders over
 * HTTP at /customer/orders, sometimes with a past created_at or pre-paid. It then opens a page
 * through the sidebar or MainWindow.Navigate and polls with Until until the page reflects the
 * server. Row buttons are found inside realized list containers, and confirmations are answered
 * through Confirm, which handles both dialog kinds. Some tests also change state first through
 * ApiService calls, so the page only has to show what the server already holds.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ManagerDesktop.Ava;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Ava.Pages;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using Order = ManagerDesktop.Models.Order;
using Xunit;

namespace ManagerDesktop.Tests;

// Dashboard, orders list, kitchen print actions, complete all and order details, signed in as the
// manager through the real sign-in window, against the stand-in server and its printer.
public sealed class OrdersJobsTests : JobsTestBase
{
    // ---- harness -------------------------------------------------------------------------------

    // Billing answers "none" otherwise, and the sidebar keeps Orders shut.
    async Task<MainWindow> SignInAsManager()
    {
        await StartStub("active");
        return await SignIn();
    }

    /// <summary>
    /// An order line in the shape the customer endpoint reads: a menu item id and a quantity.
    /// </summary>
    static object Line(string item, int qty) => new { menu_item_id = item, quantity = qty };
    /// <summary>
    /// Always appends Z, so callers pass UTC times; for example, yesterday's midnight in UTC
    /// becomes its date followed by T00:00:00Z.
    /// </summary>
    static string At(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ");

    async Task<Order> Place(object body)
    {
        // Uses the base class's HttpClient with a full URL; a non-success status throws, so a
        // rejected order fails the test at the placement.
        var r = await Http.PostAsJsonAsync(Stub.BaseUrl + "/customer/orders", body);
        r.EnsureSuccessStatusCode();
        // The returned Order carries server-assigned fields such as order_id, order_number, total
        // and print_status, which the tests check against.
        return (await r.Content.ReadFromJsonAsync<Order>())!;
    }

    async Task<T> PageOf<T>(MainWindow main, Button nav) where T : Control
    {
        Click(nav);
        // The sidebar click can load the page asynchronously, so the cast waits until the content
        // area holds a T.
        await Until(() => main.ContentArea.Content is T);
        return (T)main.ContentArea.Content!;
    }

    /// <summary>
    /// A snapshot list; empty when the list has no items source yet.
    /// </summary>
    static List<Order> Rows(OrdersPage page) => (page.OrderList.ItemsSource as IEnumerable<Order>)?.ToList() ?? new();

    // The row's button once the row is drawn and the button shows, null if it does not.
    static Button? RowButton(OrdersPage page, string orderId, string text) =>
        page.OrderList.GetRealizedContainers().SingleOrDefault(c => c.DataContext is Order o && o.order_id == orderId)?
            .GetVisualDescendants().OfType<Button>().SingleOrDefault(b => (string?)b.Content == text && b.IsEffectivelyVisible);

    async Task ClickRow(OrdersPage page, string orderId, string text)
    {
        // Until's predicate result is not handed back, so the button is looked up again before the
        // click.
        await Until(() => RowButton(page, orderId, text) != null);
        Click(RowButton(page, orderId, text)!);
    }

    static bool Highlighted(OrdersPage page, string orderId) =>
        page.OrderList.GetRealizedContainers().Any(c => c.Classes.Contains("gotarget") && c.DataContext is Order o && o.order_id == orderId);

    /// <summary>
    /// Single throws when no dialog of that type is open, or more than one, so callers wait first.
    /// </summary>
    static T Dialog<T>(MainWindow main) where T : Control => main.GetVisualDescendants().OfType<T>().Single();

    // Answers the confirmation that is open: ConfirmDialog's yes, or MessageDialog's "Yes".
    async Task Confirm(MainWindow main)
    {
        await Until(() => main.GetVisualDescendants().Any(v => v is ConfirmDialog or MessageDialogView));
        // The ConfirmDialog is preferred when both kinds are in the tree.
        if (main.GetVisualDescendants().OfType<ConfirmDialog>().SingleOrDefault() is { } c) Click(c.BtnYes);
        else Click(Dialog<MessageDialogView>(main).GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Yes"));
    }

    async Task<RefundDialog> OpenRefund(MainWindow main, OrderDetailsPage page)
    {
        Click(page.BtnRefund);
        await Until(() => main.GetVisualDescendants().OfType<RefundDialog>().Any());
        return Dialog<RefundDialog>(main);
    }

    // Types the amount and presses Refund: the dialog's complaint, or "" when it took the amount.
    static string Submit(RefundDialog dialog, string amount)
    {
        dialog.GetVisualDescendants().OfType<TextBox>().Single().Text = amount;
        Click(Named<Button>(dialog, "BtnRefund"));
        // A null Amount after pressing Refund means the dialog refused the input and is still
        // open, so the same dialog can be submitted again.
        return dialog.Amount is null ? Named<TextBlock>(dialog, "TxtError").Text! : "";
    }

    // ---- the jobs ------------------------------------------------------------------------------

    [AvaloniaFact]
    public async Task DashboardCountsTodaysOrdersFiltersAndOpensARow()
    {
        var main = await SignInAsManager();
        // Two orders today, one paid with a tip, plus one three days old, so today's figures and
        // all-time figures differ.
        var table = await Place(new { table_id = "table-1", items = new[] { Line("item-soup", 2), Line("item-burger", 1) } });
        var paid = await Place(new { table_id = "counter-1", paid = true, tip = 100, items = new[] { Line("item-curry", 1) } });
        var old = await Place(new { table_id = "table-1", created_at = At(DateTime.UtcNow.AddDays(-3)), items = new[] { Line("item-soup", 1) } });
        var dash = await PageOf<DashboardPage>(main, main.BtnDashboard);

        // Two orders today are in progress, three in all. The wait also covers the menu link,
        // which loads apart from the figures.
        await Until(() => dash.StatInProgress.Text == "2" && dash.HistOrders.Text == "3" && dash.TxtMenuUrl.Text != "");
        // Four dishes are waiting: soup ×2, burger and curry from today's orders; the
        // three-day-old order is not counted.
        Assert.Equal(("4", "1"), (dash.StatWaiting.Text, dash.StatPaid.Text));
        Assert.Equal(CurrencyUtil.FormatCents(table.total), dash.StatRevPending.Text);
        Assert.Equal(CurrencyUtil.FormatCents(paid.total), dash.StatRevPaid.Text);
        // All-time counts add the old order's soup, so 4 + 1 = 5 dishes and the sum of all three
        // totals.
        Assert.Equal(("5", CurrencyUtil.FormatCents(table.total + paid.total + old.total)), (dash.HistDishes.Text, dash.HistRevenue.Text));

        // The menu link is the stand-in's own store page, and Copy puts it on the clipboard.
        Assert.Equal($"{Stub.BaseUrl}/store/harbour-kitchen", dash.TxtMenuUrl.Text);
        Assert.True((await Http.GetAsync(dash.TxtMenuUrl.Text)).IsSuccessStatusCode);
        Click(dash.BtnCopy);
        // The caption changing to ✓ Copied marks the copy as done before the clipboard is read.
        await Until(() => (string?)dash.BtnCopy.Content == "✓ Copied");
        Assert.Equal(dash.TxtMenuUrl.Text, await main.Clipboard!.GetTextAsync());
        Click(dash.BtnCopyRestaurantUrl);
        await Until(() => (string?)dash.BtnCopyRestaurantUrl.Content == "✓ Copied");
        Assert.Equal("harbour-kitchen", await main.Clipboard!.GetTextAsync());

        Click(dash.BtnPaid);
        // The filter buttons replace the grid's items source at once, so it is read right after
        // the click without waiting.
        var shown = ((IEnumerable<Order>)dash.GridOrders.ItemsSource!).ToList();
        Assert.Equal(new[] { paid.order_id }, shown.Select(o => o.order_id));
        Click(dash.BtnInProgress);
        shown = ((IEnumerable<Order>)dash.GridOrders.ItemsSource!).ToList();
        Assert.Equal(("2 orders", 2), (dash.OrderListCount.Text, shown.Count));

        // A click on the table order's row, as the mouse gives it.
        DataGridRow? row = null;
        await Until(() => (row = dash.GridOrders.GetVisualDescendants().OfType<DataGridRow>()
            .SingleOrDefault(r => r.DataContext is Order o && o.order_id == table.order_id)) != null);
        // The row is brought into view and arranged before its point is taken, so the mouse lands
        // on it.
        row!.BringIntoView();
        await Until(() => row.IsArrangeValid);
        // 30 pixels in and at half height is inside the row's first cell.
        var at = row.TranslatePoint(new Point(30, row.Bounds.Height / 2), main)!.Value;
        main.MouseDown(at, MouseButton.Left);
        main.MouseUp(at, MouseButton.Left);
        var details = Assert.IsType<OrderDetailsPage>(main.ContentArea.Content);
        await Until(() => details.TxtTitle.Text == $"Order Details  T#{table.order_number}");
        Click(details.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "← Back"));
        Assert.IsType<DashboardPage>(main.ContentArea.Content);
        // Back returns to the page the details were opened from and marks that page active in the
        // sidebar.
        Assert.Contains("active", main.BtnDashboard.Classes);
    }

    [AvaloniaFact]
    public async Task OrdersListPagesGoesToADayAndReloadsLive()
    {
        bool connected = false;
        Action onConnected = () => connected = true;
        // OnConnected is a static event, so the handler is removed in finally to keep it out of
        // later tests.
        WsService.OnConnected += onConnected;
        try
        {
            var main = await SignInAsManager();
            // 110 orders, eight hours apart, the newest a day ago.
            var placed = new List<Order>();
            // Starting at yesterday's midnight, one order every eight hours gives three per day;
            // placed is newest first.
            for (int i = 0; i < 110; i++)
                placed.Add(await Place(new { table_id = "table-1", created_at = At(DateTime.UtcNow.Date.AddDays(-1).AddHours(-8 * i)), items = new[] { Line("item-soup", 1) } }));
            var page = await PageOf<OrdersPage>(main, main.BtnOrders);
            // The first page holds 100 rows, and the live connection must be up before the order
            // placed later in this test.
            await Until(() => Rows(page).Count == 100 && connected);
            Assert.True(page.PagerTop.IsVisible);
            Assert.Equal("of 2", page.TxtPagesTop.Text);
            Click(page.BtnNextTop);
            await Until(() => Rows(page).Count == 10);
            // Page 2 starts at the 101st newest order.
            Assert.Equal(placed[100].order_id, Rows(page)[0].order_id);

            // "Go" lands on the first (newest) order of the day of the 106th order, on page 2.
            var day = placed[105].created_at.Date;
            // placed[105] is at 00:00 UTC; that day also holds placed[104] at 08:00 and
            // placed[103] at 16:00, so First picks placed[103], past index 99 and therefore on
            // page 2.
            var target = placed.First(o => o.created_at.Date == day);
            Click(page.BtnFirstTop);
            await Until(() => Rows(page).Count == 100);
            // Go is pressed from page 1, so the jump itself must move to page 2.
            page.PickDay.SelectedDate = day;
            Click(page.BtnGo);
            await Until(() => page.BoxPageTop.Text == "2" && Highlighted(page, target.order_id));
            Assert.Equal("", page.TxtGoNote.Text);

            Click(page.BtnLatest);
            await Until(() => page.BoxPageTop.Text == "1" && Rows(page).Count == 100);
            Assert.False(Highlighted(page, target.order_id));
            // Latest clears the highlight and the chosen day as well as returning to page 1.
            Assert.Null(page.PickDay.SelectedDate);

            // Placed while the page is open: the server's push reloads it.
            var fresh = await Place(new { table_id = "table-1", items = new[] { Line("item-lemonade", 1) } });
            // A new order is the newest, so the push-driven reload puts it at the top.
            await Until(() => Rows(page)[0].order_id == fresh.order_id);
        }
        finally { WsService.OnConnected -= onConnected; }
    }

    [AvaloniaFact]
    public async Task KitchenPrintActionsChangeTheRowsPrintState()
    {
        // Placed while no print agent is connected, so its ticket waits. The kitchen printer
        // listens on an address of this test's own, which no other stand-in run holds.
        await StartStub("active");
        Assert.True(Stub.StartPrinter("127.0.0.21:9101"));
        // The printer record is changed under the state's lock, since the server may read it at
        // the same time.
        lock (Stub.State.Gate) Stub.State.Printers.Single().address = "127.0.0.21:9101";
        // No print agent is connected yet, so the ticket is pending.
        var order = await Place(new { table_id = "table-1", items = new[] { Line("item-soup", 1) } });
        Assert.Equal("pending", order.print_status);
        // This computer prints the tickets, as the printing app does, to the stand-in printer.
        PrintAgent.Install();
        var main = await SignIn();
        // Pages are opened only once an agent is registered with the hub, so Force and Reprint
        // have somewhere to print.
        await Until(() => Stub.State.Hub.AnyAgent);
        var page = await PageOf<OrdersPage>(main, main.BtnOrders);
        string Label() => Rows(page).SingleOrDefault()?.PrintLabel ?? "";
        // Acks are counted under the same lock; each completed print adds one.
        int Acks() { lock (Stub.State.Gate) return Stub.State.Acks.Count; }

        await Until(() => Label() == "Kitchen Print Pending");
        await ClickRow(page, order.order_id, "Cancel Kitchen Print");
        await Confirm(main);
        await Until(() => Label() == "Kitchen Print Cancelled");
        // Cancelling is stored on the server as skipped, which the row labels Kitchen Print
        // Cancelled.
        lock (Stub.State.Gate) Assert.Equal("skipped", Stub.State.Orders.Single().print_status);

        await ClickRow(page, order.order_id, "Force Kitchen Print");
        await Confirm(main);
        await Until(() => Label() == "Kitchen Printed" && Acks() == 1);

        await ClickRow(page, order.order_id, "Kitchen Reprint");
        await Confirm(main);
        // A reprint prints again, so two acks, and the label stays Kitchen Printed.
        await Until(() => Acks() == 2 && Label() == "Kitchen Printed");
        await Until(() => RowButton(page, order.order_id, "Kitchen Reprint") != null);
        // Once the ticket has printed, the row offers Reprint but no longer offers Cancel.
        Assert.Null(RowButton(page, order.order_id, "Cancel Kitchen Print"));
    }

    [AvaloniaFact]
    public async Task CompleteAllCountsAsksAndCompletes()
    {
        var main = await SignInAsManager();
        for (int i = 0; i < 3; i++)
            await Place(new { table_id = "table-1", items = new[] { Line("item-burger", 1) } });
        var page = await PageOf<OrdersPage>(main, main.BtnOrders);
        await Until(() => Rows(page).Count == 3);

        Click(page.BtnCompleteAll);
        await Until(() => main.GetVisualDescendants().OfType<ConfirmDialog>().Any());
        // The confirmation states the count of orders before anything is changed.
        Assert.StartsWith("Orders to complete: 3", Dialog<ConfirmDialog>(main).TxtMessage.Text);
        await Confirm(main);
        await Until(() => page.TxtCompleteAll.Text == "Orders completed: 3");
        await Until(() => Rows(page).All(o => o.status == "completed"));
        // The button is enabled again when the run is over.
        Assert.True(page.BtnCompleteAll.IsEnabled);
    }

    [AvaloniaFact]
    public async Task OrderDetailsMarkPaidRefundCancelAndCompleteDishesAndTheOrder()
    {
        var main = await SignInAsManager();
        var unpaid = await Place(new { table_id = "table-1", items = new[] { Line("item-soup", 1) } });
        var card = await Place(new { table_id = "table-1", paid = true, items = new[] { Line("item-soup", 2), Line("item-burger", 1), Line("item-curry", 1) } });

        // Navigate opens the details directly, with Orders as the page to go back to.
        main.Navigate("OrderDetails", unpaid.order_id, "Orders");
        var page = (OrderDetailsPage)main.ContentArea.Content!;
        await Until(() => page.BtnPay.IsVisible);
        Click(page.BtnPay);
        await Confirm(main);
        // Marking as paid by hand reads Paid (marked), and the Pay button is then hidden.
        await Until(() => page.TxtPayment.Text == "Paid (marked)");
        Assert.False(page.BtnPay.IsVisible);

        main.Navigate("OrderDetails", card.order_id, "Orders");
        page = (OrderDetailsPage)main.ContentArea.Content!;
        await Until(() => page.BtnRefund.IsVisible);
        var dialog = await OpenRefund(main, page);
        // One cent over the total, typed in the current currency's decimals, is refused with a
        // message starting At most.
        Assert.StartsWith("At most", Submit(dialog, CurrencyUtil.TypedText((uint)card.total + 1, CurrencyUtil.Current)));
        Assert.Equal("", Submit(dialog, "5.00"));
        await Until(() => page.TxtRefunded.Text == "$5.00" && page.RefundList.IsVisible);
        Assert.Equal("Refunded $5.00.", page.TxtRefundMsg.Text);
        // The single refund entry holds 500 cents.
        Assert.Equal(500, Assert.Single((IEnumerable<OrderRefund>)page.RefundList.ItemsSource!).amount);

        Button? DishButton(string name, string text) => page.DishList.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.IsEffectivelyVisible && (string?)b.Content == text && ((DishRow)b.Tag!).ItemName == name);
        async Task ClickDish(string name, string text)
        {
            await Until(() => DishButton(name, text) != null);
            Click(DishButton(name, text)!);
        }
        // A dish ordered twice appears as two rows, so the statuses are joined in order, for
        // example waiting,served.
        string Stages(string name) => string.Join(",", ((IEnumerable<DishRow>)page.DishList.ItemsSource!).Where(r => r.ItemName == name).Select(r => r.Status));

        await ClickDish("Burger", "Cancel");
        await Confirm(main);
        await Until(() => Stages("Burger") == "cancelled");
        // Cancelling the burger takes its 1250 cents off the order total.
        Assert.Equal(CurrencyUtil.FormatCents(card.total - 1250), page.TxtTotal.Text);

        await ClickDish("Tomato Soup", "Complete dish");
        await Confirm(main);
        // Complete dish serves one of the two soups and leaves the other waiting.
        await Until(() => Stages("Tomato Soup") == "waiting,served");

        Click(page.BtnCompleteOrder);
        await Confirm(main);
        await Until(() => page.TxtOrderStatus.Text == "Completed");
        // Completing the order serves the soup that was still waiting.
        Assert.Equal("served,served", Stages("Tomato Soup"));
        Assert.False(page.BtnCompleteOrder.IsVisible);
    }

    // ---- the rules they rest on ----------------------------------------------------------------

    [AvaloniaFact]
    public async Task EachSortPutsItsGroupFirst()
    {
        var main = await SignInAsManager();
        var now = DateTime.UtcNow;
        var o = await Place(new { table_id = "table-1", created_at = At(now.AddDays(-3)), items = new[] { Line("item-soup", 1) } });
        var p = await Place(new { table_id = "table-1", paid = true, created_at = At(now.AddHours(-3)), items = new[] { Line("item-soup", 1) } });
        var c = await Place(new { table_id = "table-1", created_at = At(now.AddHours(-2)), items = new[] { Line("item-soup", 1) } });
        var s = await Place(new { table_id = "table-1", created_at = At(now.AddHours(-1)), items = new[] { Line("item-soup", 1) } });
        await ApiService.CompleteOrder(c.order_id);
        // Orders are completed or set not to print on the server before the page opens, so the
        // list loads with four distinct states.
        await ApiService.DontPrintOrder(s.order_id);
        var page = await PageOf<OrdersPage>(main, main.BtnOrders);

        // o: old, unpaid, ticket waiting · p: paid · c: completed · s: kitchen print cancelled.
        var expected = new Dictionary<string, Order[]>
        {
            ["incompleted_first"] = new[] { s, p, o, c },
            ["completed_first"] = new[] { c, s, p, o },
            ["unpaid_first"] = new[] { s, c, o, p },
            ["paid_first"] = new[] { p, s, c, o },
            ["unprinted_first"] = new[] { c, p, o, s },
            ["printed_first"] = new[] { s, c, p, o },
            ["oldest_first"] = new[] { o, p, c, s },
            ["newest_first"] = new[] { s, c, p, o },
        };
        // The page's sort keys must come in the same order as the expected table, since the loop
        // selects them by index.
        Assert.Equal(expected.Keys, OrdersPage.SortKeys.Select(k => k.Key));
        for (int i = 0; i < OrdersPage.SortKeys.Length; i++)
        {
            page.CboSort.SelectedIndex = i;
            var want = expected[OrdersPage.SortKeys[i].Key].Select(x => x.order_id).ToList();
            // Each selection reloads the list; the wait ends when the order matches.
            await Until(() => Rows(page).Select(x => x.order_id).SequenceEqual(want));
        }
    }

    [AvaloniaFact]
    public async Task GoToADayWithoutOrdersLandsOnTheNearestAndSaysSo()
    {
        var main = await SignInAsManager();
        var today = DateTime.UtcNow.Date;
        // Nothing on today-4 and today-3. Seen from today-3, 01:00 on today-2 is one hour after
        // it and 23:00 on today-5 twenty-five hours before.
        await Place(new { table_id = "table-1", created_at = At(today.AddDays(-5).AddHours(23)), items = new[] { Line("item-soup", 1) } });
        var near = await Place(new { table_id = "table-1", created_at = At(today.AddDays(-2).AddHours(1)), items = new[] { Line("item-soup", 1) } });
        var page = await PageOf<OrdersPage>(main, main.BtnOrders);
        await Until(() => Rows(page).Count == 2);

        // today-3 has no orders; today-2 at 01:00 is nearer than today-5 at 23:00.
        page.PickDay.SelectedDate = today.AddDays(-3);
        Click(page.BtnGo);
        await Until(() => Highlighted(page, near.order_id));
        Assert.Equal($"No orders on {today.AddDays(-3):yyyy-MM-dd}. Showing the nearest one.", page.TxtGoNote.Text);
        // Jumping to the nearest order leaves the sort set to newest_first.
        Assert.Equal("newest_first", ((ComboBoxItem)page.CboSort.SelectedItem!).Tag);
    }

    [AvaloniaFact]
    public async Task RefundIsBoundedByWhatIsLeftToRefund()
    {
        var main = await SignInAsManager();
        var card = await Place(new { table_id = "table-1", paid = true, items = new[] { Line("item-burger", 2) } });
        // Everything but 300 cents is refunded through ApiService beforehand, so 300 cents are
        // left to refund.
        await ApiService.RefundOrder(card.order_id, card.total - 300);
        main.Navigate("OrderDetails", card.order_id, "Orders");
        var page = (OrderDetailsPage)main.ContentArea.Content!;
        await Until(() => page.BtnRefund.IsVisible);

        // The dialog offers what is left, and refuses a cent more.
        var dialog = await OpenRefund(main, page);
        // The box starts filled with what is left, 300 cents shown as 3.00.
        Assert.Equal("3.00", dialog.GetVisualDescendants().OfType<TextBox>().Single().Text);
        Assert.Equal("At most $3.00 can be refunded.", Submit(dialog, "3.01"));
        // The refusal left the dialog open, so 3.00 is submitted in the same dialog.
        Assert.Equal("", Submit(dialog, "3.00"));
        // Refunded in full: nothing is left, so the button goes and the message stays.
        await Until(() => page.TxtNetPaid.Text == "$0.00");
        Assert.False(page.BtnRefund.IsVisible);
        Assert.True(page.RefundBar.IsVisible);
    }
}
