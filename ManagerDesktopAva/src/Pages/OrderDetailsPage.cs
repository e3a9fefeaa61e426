/*
 * Shows one order for a manager: where it came from, payment and order status, money breakdown,
 * refunds, and one row per dish unit with the stage it is at. Load fetches the order from the
 * server and falls back to this computer's saved copy when that fails. Render fills every control
 * from the `_order` and `_localCopy` fields, and ExpandOrder builds the dish rows. The button
 * handlers confirm, call the server, then call Load again so the page shows the server's new
 * state. Change notices for this order also trigger Load, marshalled onto the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ManagerDesktop.Ava.Pages;

public partial class OrderDetailsPage : UserControl
{
    private readonly string _orderId;
    private readonly string _backPage;

    public OrderDetailsPage(string orderId, string backPage = "Orders")
    {
        InitializeComponent();
        _orderId = orderId;
        _backPage = backPage;

        // the order changes by itself, from another till, the cook who marks a dish
        // ready, the customer who pays: reload when THIS order changes. filter by
        // order id, not every heartbeat names ours.
        Action<IReadOnlyCollection<string>> onOrders = ids =>
        {
            // Notices for other orders are ignored, so a busy restaurant does not reload this page
            // on every change.
            if (!ids.Contains(_orderId)) return;
            // The notice can arrive off the UI thread, and Load touches controls, so the reload is
            // posted to the UI dispatcher.
            Dispatcher.UIThread.Post(() => _ = Load());
        };

        WsService.OnOrdersChanged += onOrders;
        // Dropping the handler when the page leaves the visual tree stops a page that is no longer
        // shown from reloading.
        DetachedFromVisualTree += (_, _) => WsService.OnOrdersChanged -= onOrders;


        // The first load runs without awaiting; Load catches its own exceptions, so the discarded
        // task cannot fault unobserved.
        _ = Load();
    }

    private Avalonia.Visual Owner => this;

    private const int MaxUnitRows = 300;

    private Order? _order;
    private string? _localCopy;

    private async Task Load()
    {
        try
        {
            string? localCopy = null;
            Order? o;
            // Any failure, not only a network one, falls back to the saved copy; the message
            // differs only for an ApiException with status 404.
            try { o = await ApiService.GetOrder(_orderId); }
            catch (Exception ex)
            {
                o = ReadLocalCopy();
                localCopy = ex is ApiException api && api.StatusCode == 404
                    ? "Older than the 90 days the server keeps, so this is the copy saved on this computer. It can no longer be changed."
                    : "The server didn't answer, so this is the copy saved on this computer as of its last sync.";
            }
            // With neither a server order nor a usable saved copy, the previous render is left as
            // it is; on the first load the page stays empty.
            if (o == null) return;
            _order = o;
            // A non-null `_localCopy` marks the data as the saved copy, and Render hides every
            // action button on that basis.
            _localCopy = localCopy;
            Render();
        }
        catch { }
    }

    // the copy this computer saved of the order, only when it belongs to the
    // restaurant of whoever is signed in; this can't serve another account's sales
    private Order? ReadLocalCopy()
    {
        try
        {
            var o = LocalDbService.GetOrder(_orderId);
            // An order from another restaurant, or a failed read, gives null, which Load treats as
            // nothing to show.
            return o != null && o.restaurant_id == AuthService.CurrentUser?.restaurant_id ? o : null;
        }
        catch { return null; }
    }

    private void Render()
    {
        if (_order == null) return;
        var o = _order;

        TxtSub.Text = $"{o.TableDisplay} · {o.CreatedDisplay}{(string.IsNullOrWhiteSpace(o.customer_phone) ? "" : $" · {o.customer_phone}")}";
        // new orders are "Order Details  T#n"; older ones without a number keep
        // just the "Order Details" title
        TxtType.Text = o.OrderTypeMark;
        PanelSub.Classes.Set("counter", o.IsCounterOrder);
        PanelSub.Classes.Set("takeaway", o.IsTakeAwayOrder);
        MarkType.IsVisible = true;
        TxtPickup.Text = o.PickupDisplay;
        MarkPickup.IsVisible = o.HasPickup;
        // Only a numbered order changes the title. For example, `order_number` 12 gives "Order
        // Details  T#12".
        if (o.order_number is int n) TxtTitle.Text = $"Order Details  T#{n}";

        // `paid` drives both the payment badge and which of the pay and refund controls appear
        // below.
        bool paid = o.IsPaid, done = o.status == "completed", timedOut = o.status == "timeout";
        TxtPayment.Text = o.PaymentLabel;
        TxtPayment.Foreground = paid ? Avalonia.Media.Brushes.LawnGreen : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0xEF, 0x44, 0x44));
        BadgePayment.Background = paid
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(0x22, 0x22, 0xC5, 0x5E))
            : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(0x22, 0xEF, 0x44, 0x44));

        // Any status other than "completed" or "timeout" is shown as In Progress.
        TxtOrderStatus.Text = done ? "Completed" : timedOut ? "Timed Out" : "In Progress";
        TxtOrderStatus.Foreground = done ? Avalonia.Media.Brushes.LawnGreen : timedOut ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0xFB, 0x92, 0x3C)) : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x60, 0xA5, 0xFA));
        BadgeOrder.Background = done
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(0x22, 0x22, 0xC5, 0x5E))
            : timedOut ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(0x22, 0xFB, 0x92, 0x3C))
            : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(0x22, 0x60, 0xA5, 0xFA));
        // The tooltip is set only for timed-out orders; null clears any tip left from an earlier
        // render.
        ToolTip.SetTip(BadgeOrder, timedOut ? "Nobody finished this order on the kitchen or staff screens, so it was finished automatically by the order timeout in Settings." : null);

        AddonList.ItemsSource = o.AddonLines();
        TxtOrderNote.Text = o.notes?.Trim() ?? "";
        NoteRow.IsVisible = !string.IsNullOrWhiteSpace(o.notes);

        // fees are whatever the total holds beyond the tip, the food and the
        // priced add-on lines; refund rows only show once something was refunded
        TxtSubtotal.Text = CurrencyUtil.FormatCents(o.SubtotalCents);
        long lines = (o.price_addons ?? new List<OrderPriceAddon>()).Sum(a => a.amount_cents);
        long fees = o.total - o.tip - o.SubtotalCents - lines;
        TxtFeesLabel.Text = fees > 0 ? "Service & fees" : "Adjustment";
        TxtFees.Text = fees < 0 ? "-" + CurrencyUtil.FormatCents(-fees) : CurrencyUtil.FormatCents(fees);
        FeesRow.IsVisible = fees != 0;
        TxtTotal.Text = CurrencyUtil.FormatCents(o.total);
        TxtTip.Text = CurrencyUtil.FormatCents(o.tip);
        TipRow.IsVisible = o.tip > 0;
        TxtPaid.Text = CurrencyUtil.FormatCents(o.paid_amount);

        TxtRefunded.Text = CurrencyUtil.FormatCents(o.refunded);
        // Refund rows appear only when `refunded` is above zero, even if the order carries refund
        // records.
        var refundList = o.refunded > 0 ? o.refunds ?? new List<OrderRefund>() : new List<OrderRefund>();
        RefundList.ItemsSource = refundList;
        RefundList.IsVisible = refundList.Count > 0;
        TxtNetPaid.Text = CurrencyUtil.FormatCents(o.NetPaid);

        bool canRefund = AuthService.CurrentUser?.role == "manager";
        // The refund button needs live data, a paid order, a refund method, a refundable amount
        // above zero, and a manager signed in.
        BtnRefund.IsVisible = _localCopy == null && paid && !string.IsNullOrEmpty(o.refund_method) && o.refundable > 0 && canRefund;
        // A refund message still on screen keeps the bar visible across reloads, even once the
        // button has gone.
        RefundBar.IsVisible = BtnRefund.IsVisible || !string.IsNullOrEmpty(TxtRefundMsg.Text);

        // paid but with no way to refund it from here: the manager sees why
        string blocked = _localCopy == null && paid && string.IsNullOrEmpty(o.refund_method) && canRefund
            ? RefundBlockedText(o.refund_blocked) : "";
        TxtRefundBlocked.Text = blocked;
        TxtRefundBlocked.IsVisible = blocked.Length > 0;

        // an unpaid order can be marked paid now
        BtnPay.IsVisible = !paid && _localCopy == null;
        // only an open order can be finished by hand; a timed-out one is already finished
        BtnCompleteOrder.IsVisible = _localCopy == null && o.status is not ("completed" or "cancelled" or "timeout");

        TxtLocalCopy.Text = _localCopy ?? "";
        TxtLocalCopy.IsVisible = _localCopy != null;

        // The saved-copy flag changes how served units are counted for orders that are not
        // finished.
        DishList.ItemsSource = ExpandOrder(o, _localCopy != null);
    }


    // each unit of an order line gets its own row with the stage it is at and
    // who is handling it; past MaxUnitRows a stage is summed up in one extra row
    private List<DishRow> ExpandOrder(Order o, bool fromLocalCopy)
    {
        var rows = new List<DishRow>();
        foreach (var it in o.items ?? new List<OrderItem>())
        {
            // `mark` is where this item's rows begin, so the note can later be applied to this
            // item's rows only.
            int mark = rows.Count;
            int cancelled = it.qty_cancelled;
            // Served is what is left of the quantity after every other stage. Quantity 5 with 1
            // pending, 1 preparing and 1 cancelled gives 2 served. If the stage counts exceed the
            // quantity this goes negative, which is why the served loops clamp it with Math.Max.
            int served = it.quantity - it.qty_pending - it.qty_preparing - it.qty_ready - it.qty_delivering - cancelled;
            var servedList = it.served ?? new List<ServedDish>();

            // on the saved copy of an order that is not finished, units past the
            // served records count as not served
            int outstanding = 0;
            if (fromLocalCopy && o.status is not ("completed" or "timeout"))
            { outstanding = Math.Max(0, served - servedList.Count); served -= outstanding; }

            // who is cooking, holding or delivering each unit
            var cooking = new List<DishAssignment>();
            var ready = new List<DishAssignment>();
            var delivering = new List<DishAssignment>();
            // Assignments with any other stage are dropped. Each list keeps the server's order, so
            // the i-th assignment names the handler of the i-th unit at that stage.
            foreach (var d in it.assignments ?? new List<DishAssignment>())
                if (d.stage == "preparing") cooking.Add(d);
                else if (d.stage == "ready") ready.Add(d);
                else if (d.stage == "delivering") delivering.Add(d);

            // At most MaxUnitRows rows are made per stage. The following line adds one summary row
            // for the rest: 305 pending units give 300 rows plus one row with More set to 5.
            for (int i = 0; i < it.qty_pending && i < MaxUnitRows; i++)
                rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "waiting" });
            if (it.qty_pending > MaxUnitRows) rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "waiting", More = it.qty_pending - MaxUnitRows });
            for (int i = 0; i < it.qty_preparing && i < MaxUnitRows; i++)
                rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "cooking", ChefName = i < cooking.Count ? cooking[i].chef_name : null });
            if (it.qty_preparing > MaxUnitRows) rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "cooking", More = it.qty_preparing - MaxUnitRows });
            for (int i = 0; i < it.qty_ready && i < MaxUnitRows; i++)
                rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "ready-to-serve", ChefName = i < ready.Count ? ready[i].chef_name : null });
            if (it.qty_ready > MaxUnitRows) rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "ready-to-serve", More = it.qty_ready - MaxUnitRows });
            for (int i = 0; i < it.qty_delivering && i < MaxUnitRows; i++)
                rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "delivering",
                    ChefName = i < delivering.Count ? delivering[i].chef_name : null,
                    StaffName = i < delivering.Count ? delivering[i].staff_name : null });
            if (it.qty_delivering > MaxUnitRows) rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "delivering", More = it.qty_delivering - MaxUnitRows });
            // Served units take the chef, staff and serving time from the served record at the
            // same index. Units past the end of the records show none of these.
            for (int i = 0; i < Math.Max(0, served) && i < MaxUnitRows; i++)
            {
                rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "served",
                    ChefName = i < servedList.Count ? servedList[i].chef_name : null,
                    StaffName = i < servedList.Count ? servedList[i].staff_name : null,
                    ServedAt = i < servedList.Count ? servedList[i].served_at : (DateTime?)null });
            }
            if (Math.Max(0, served) > MaxUnitRows) rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "served", More = Math.Max(0, served) - MaxUnitRows });
            for (int i = 0; i < outstanding && i < MaxUnitRows; i++)
                rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "not-served" });
            if (outstanding > MaxUnitRows) rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "not-served", More = outstanding - MaxUnitRows });
            for (int i = 0; i < cancelled && i < MaxUnitRows; i++)
                rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "cancelled" });
            if (cancelled > MaxUnitRows) rows.Add(new DishRow { ItemId = it.id, ItemName = it.name, Price = it.price, Status = "cancelled", More = cancelled - MaxUnitRows });

            // The item's note is copied to each of its rows, summary rows included.
            for (int i = mark; i < rows.Count; i++) rows[i].Notes = it.notes ?? "";
        }
        return rows;
    }

    private async void OnMarkPaid(object? sender, RoutedEventArgs e)
    {
        if (Owner == null) return;
        var dlg = new ConfirmDialog("Mark as Paid", "Mark this order as paid?", "Yes, mark paid", "No");
        await dlg.ShowDialog(Owner);
        if (!dlg.Confirmed) return;
        // The button stays disabled until the call and reload finish, which stops a second request
        // while one is running.
        BtnPay.IsEnabled = false; TxtError.IsVisible = false;
        // On success, Load shows the server's new payment state. On failure, the order on screen
        // is left as it was.
        try { await ApiService.MarkOrderPaid(_orderId); await Load(); }
        catch (Exception ex) { TxtError.Text = ex.Message; TxtError.IsVisible = true; }
        finally { BtnPay.IsEnabled = true; }
    }

    private async void OnRefund(object? sender, RoutedEventArgs e)
    {
        // The refund dialog is built from the order last loaded, so its amounts match what is on
        // screen.
        if (Owner == null || _order == null) return;
        var dlg = new ManagerDesktop.Ava.Dialogs.RefundDialog(_order);
        await dlg.ShowDialog(Owner);
        // A null Amount means the dialog was closed without choosing an amount.
        if (dlg.Amount is not { } amount) return;

        BtnRefund.IsEnabled = false; TxtError.IsVisible = false;
        ShowRefundMsg("Refunding…");
        try
        {
            var r = await ApiService.RefundOrder(_orderId, amount);
            // Any other status, or a null response, is reported as a completed refund of the
            // chosen amount.
            ShowRefundMsg(r?.status switch
            {
                "unconfirmed" => "No answer yet. The refund is kept and will be tried again in a few minutes.",
                "pending" => "Refund sent. The money is on its way back to the card.",
                _ => $"Refunded {CurrencyUtil.FormatCents(amount)}."
            });
        }
        catch (Exception ex)
        {
            // The progress message is cleared so that the bar's visibility falls back to the
            // button alone.
            ShowRefundMsg("");
            // An ApiException with a status below 502 shows the server's own message. A gateway
            // error, or any other exception, leaves the outcome unknown, so the manager is told to
            // check before trying again.
            TxtError.Text = ex is ApiException api && api.StatusCode < 502 ? ex.Message
                : "The server didn't answer. The refund may still go through: check Refunded before refunding again.";
            TxtError.IsVisible = true;
        }
        finally { BtnRefund.IsEnabled = true; }
        // The reload runs on both success and failure, so Refunded and the refund button reflect
        // whatever the server recorded.
        await Load();
    }

    // the refund bar is shown while the button is there, or while a message is
    private void ShowRefundMsg(string text)
    {
        // Render reads this text back on each reload, so a message set here survives the reload
        // that follows a refund.
        TxtRefundMsg.Text = text;
        RefundBar.IsVisible = BtnRefund.IsVisible || text.Length > 0;
    }

    // why an order can't be refunded from here, for the manager reading the books
    private static string RefundBlockedText(string? code) => code switch
    {
        "our_account" => "This order was paid on IxraVia's Stripe account, before payments moved to your own Stripe account, so it cannot be refunded from the app.",
        "square_disconnected" => "This order was paid into a Square account that is no longer connected, so it cannot be refunded from the app. Refund it in that account's Square Dashboard.",
        "till" => "This order was paid at the cashier, so it cannot be refunded from the app. Give the money back the way it was paid: in cash, or on your own card machine.",
        _ => "",
    };

    private async void OnCancelDish(object? sender, RoutedEventArgs e)
    {
        // Each dish row's button carries its DishRow in Tag; a click without one is ignored.
        if (sender is not Button b || b.Tag is not DishRow row) return;
        if (Owner == null) return;
        // The extra line is added only when `payment_status` is exactly "paid".
        string extra = _order?.payment_status == "paid" ? "\nThe order is paid: its total comes down, and its paid amount stays the same." : "";
        var dlg = new ConfirmDialog("Cancel Dish",
            $"Cancel \"{row.ItemName}\" ({row.StatusLabel})?\nThis cannot be undone.{extra}", "Yes, cancel dish", "No, keep it", true);
        await dlg.ShowDialog(Owner);
        if (!dlg.Confirmed) return;
        b.IsEnabled = false; TxtError.IsVisible = false;
        // The row's stage is sent with the item id, so the server cancels a unit at that stage
        // rather than any unit of the item.
        try { await ApiService.CancelOrderItem(_orderId, row.ItemId, row.Status); await Load(); }
        catch (Exception ex) { TxtError.Text = ex.Message; TxtError.IsVisible = true; }
        finally { b.IsEnabled = true; }
    }

    private async void OnCompleteOrder(object? sender, RoutedEventArgs e)
    {
        if (Owner == null) return;
        var dlg = new ConfirmDialog("Complete Order",
            "Complete this order?\nEvery dish not yet served will count as served, and the order leaves the kitchen and staff screens.", "Yes, complete", "No");
        await dlg.ShowDialog(Owner);
        if (!dlg.Confirmed) return;
        // Only this button is disabled; the dish buttons stay usable while the call runs.
        BtnCompleteOrder.IsEnabled = false; TxtError.IsVisible = false;
        try { await ApiService.CompleteOrder(_orderId); await Load(); }
        catch (Exception ex) { TxtError.Text = ex.Message; TxtError.IsVisible = true; }
        finally { BtnCompleteOrder.IsEnabled = true; }
    }

    private async void OnCompleteDish(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not DishRow row) return;
        if (Owner == null) return;
        var dlg = new ConfirmDialog("Complete Dish",
            $"Complete \"{row.ItemName}\" ({row.StatusLabel})?\nIt will count as served and leave the kitchen and staff screens.", "Yes, complete", "No");
        await dlg.ShowDialog(Owner);
        if (!dlg.Confirmed) return;
        b.IsEnabled = false; TxtError.IsVisible = false;
        // As with cancelling, the stage is sent so that the server completes a unit at the stage
        // this row shows.
        try { await ApiService.CompleteOrderItem(_orderId, row.ItemId, row.Status); await Load(); }
        catch (Exception ex) { TxtError.Text = ex.Message; TxtError.IsVisible = true; }
        finally { b.IsEnabled = true; }
    }

    /// <summary>
    /// Goes back to the page this one was opened from, which is Orders unless the caller named
    /// another.
    /// </summary>
    private void OnBack(object? sender, RoutedEventArgs e) => AppShell.For(this)?.Navigate(_backPage, null, "Orders");
}
