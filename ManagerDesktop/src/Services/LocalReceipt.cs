using System.Text.Json;
using System.Threading.Tasks;
using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

/// <summary>
/// Builds the receipt data for an order from the rows the local cache already
/// holds, without asking the Worker.
/// </summary>
public static class LocalReceipt
{
    /// <summary>
    /// Stores the receipt header the Worker sent, so receipts built here carry it.
    /// </summary>
    public static void Remember(long restaurantId, ReceiptHeader? format)
    {
        // A null header or a non-positive id is ignored, so nothing is stored under an invalid
        // place.
        if (format == null || restaurantId <= 0) return;
        try { LocalDbService.SaveReceiptFormat(restaurantId, JsonSerializer.Serialize(format)); }
        catch { /* the next refresh tries again */ }
    }

    /// <summary>
    /// Makes sure this place has the header the Worker prints on its receipts.
    /// Called when the agent claims the till, so it happens even for a place that
    /// never opens the receipts screen.
    /// Does nothing once a header is stored: it changes rarely, and a receipt
    /// printed offline must not stall on a network call that cannot succeed.
    /// </summary>
    public static async Task EnsureFormat(long restaurantId)
    {
        // Any stored text counts as present and skips the fetch, even text that later fails to
        // parse.
        if (restaurantId <= 0 || !string.IsNullOrEmpty(LocalDbService.GetReceiptFormat(restaurantId))) return;
        try { Remember(restaurantId, (await ApiService.GetReceiptFormat())?.format); }
        catch { /* offline: receipts are built with an empty header until the next try */ }
    }

    /// <summary>The last header this place stored, or an empty one.</summary>
    private static ReceiptHeader Header(long restaurantId)
    {
        string? json = LocalDbService.GetReceiptFormat(restaurantId);
        if (string.IsNullOrEmpty(json)) return new ReceiptHeader();
        // JSON that does not parse falls back to an empty header, so a receipt is still built.
        try { return JsonSerializer.Deserialize<ReceiptHeader>(json) ?? new ReceiptHeader(); }
        catch { return new ReceiptHeader(); }
    }

    /// <summary>
    /// `null` when the order never arrived here — a bill opened on another device.
    /// </summary>
    public static ReceiptResponse? Build(string orderId)
    {
        Order? order = LocalDbService.GetOrder(orderId);
        if (order == null) return null;

        var (items, cancelled, subtotal) = ReceiptPrinting.DishLines(order.items);

        var addons = new List<ReceiptAddon>();
        // addonsTotal sums every add-on amount and is subtracted from the total to get the fee. For
        // example, total 5000, tip 500, subtotal 4000 and add-ons 300 give fees_cents 200.
        long addonsTotal = 0;
        foreach (var a in order.price_addons)
        {
            addonsTotal += a.amount_cents;
            addons.Add(new ReceiptAddon { name = a.name, amount_cents = a.amount_cents });
        }

        // The table name is used when it is set, and the customer's name otherwise. Both are
        // trimmed, and a missing name gives "".
        string place = string.IsNullOrWhiteSpace(order.table_name)
            ? (order.customer_name ?? "").Trim()
            : order.table_name!.Trim();
        string region = PlaceOf(order, place);
        // When PlaceOf strips nothing, the destination is the place alone; otherwise it reads
        // "region - customer".
        string destination = region == place ? place : $"{region} - {(order.customer_name ?? "").Trim()}";
        // Takeaway means no table id but a customer name; an order with neither is not marked
        // takeaway.
        bool takeaway = string.IsNullOrEmpty(order.table_id) && !string.IsNullOrEmpty(order.customer_name);

        var receipt = new Receipt
        {
            header = Header(order.restaurant_id),
            order_number = order.order_number,
            order_id = order.order_id,
            destination = destination,
            is_takeaway = takeaway,
            placed_at_text = TimeZoneUtil.Format(order.created_at, "yyyy-MM-dd HH:mm"),
            currency = string.IsNullOrWhiteSpace(order.currency) ? (CurrencyUtil.Current ?? "usd") : order.currency!,
            items = items,
            cancelled = cancelled,
            addons = addons,
            subtotal_cents = subtotal,
            // `total` minus every named slice is the service fee, whatever it is.
            fees_cents = order.total - order.tip - subtotal - addonsTotal,
            tip_cents = order.tip,
            total_cents = order.total,
            net_paid_cents = order.NetPaid,
            paid = order.payment_status == "paid"
        };
        // The date comes from paid_at when it is set and from created_at otherwise, in the
        // restaurant's time. The invariant culture keeps the digits and separators fixed whatever
        // the machine culture.
        receipt.file_name = ReceiptPdf.FileName(
            LocalDbService.RestaurantUrl, region, takeaway, order.order_number, order.order_id,
            TimeZoneUtil.ToRestaurant(order.paid_at ?? order.created_at)
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        // A receipt built here has no shareable link, so both URLs are empty and nothing expires.
        return new ReceiptResponse
        {
            receipt = receipt,
            order_id = order.order_id,
            receipt_url = "",
            restaurant_url = "",
            link_expires_at = null
        };
    }

    /// <summary>
    /// The bare table name behind a destination — the part that groups a receipt in
    /// the paid-receipts list. Takeaway and unnamed tables group by themselves.
    /// </summary>
    private static string PlaceOf(Order order, string destination)
    {
        string name = (order.customer_name ?? "").Trim();
        string customerSuffix = " · " + name;
        // Only a table order with a customer name is trimmed, and only when the text ends in " · "
        // plus that name, so "Table 4 · Guest" becomes "Table 4".
        if (!string.IsNullOrEmpty(order.table_id) && name.Length > 0
            && destination.EndsWith(customerSuffix, StringComparison.Ordinal))
            return destination[..^customerSuffix.Length];
        return destination;
    }
}
