/*
 * Plain data classes with lowercase snake_case properties hold restaurant, opening-hours, order,
 * menu, table and billing data. Read-only computed properties beside them turn that data into
 * labels and flags for display. Money fields are whole cents formatted through CurrencyUtil, and
 * times are converted and formatted through TimeZoneUtil. Status fields are compared as literal
 * strings, so an unrecognised value falls through to the raw string, an empty label, rank zero or
 * false. TakeawayRush reads an OpeningState, TakeawayPause and TakeawayBusy together to work out
 * when the shop's state should next be re-checked.
 */
using System.Text.Json.Serialization;
using ManagerDesktop.Services;

namespace ManagerDesktop.Models;

public class AuthUser
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string email { get; set; } = "";
    public string role { get; set; } = "";
    public string token { get; set; } = "";
    public string restaurant_url { get; set; } = "";
    public long restaurant_id { get; set; }
}

public class LoginResponse
{
    public AuthUser user { get; set; } = default!;
    public string token { get; set; } = "";
    public string restaurant_url { get; set; } = "";
}

public class Restaurant
{
    public long id { get; set; }
    public string name { get; set; } = "";
    public string restaurant_url { get; set; } = "";
    public string description { get; set; } = "";
    public string address { get; set; } = "";
    public string phone { get; set; } = "";
    public string image_url { get; set; } = "";
    /// <summary>
    /// These initializers give a fresh object its defaults. System.Text.Json leaves them in place
    /// when a payload omits the field, so a missing currency still reads "usd" and a missing
    /// timezone reads "UTC".
    /// </summary>
    public string payment_provider { get; set; } = "stripe";
    public string menu_currency { get; set; } = "usd";
    public string timezone { get; set; } = "UTC";
    public bool pay_on_order { get; set; }

    public bool payment_warning { get; set; }
    public string? payment_warning_msg { get; set; }
    public bool credits_warning { get; set; }
    public string? credits_warning_msg { get; set; }
    public TipsInfo? tips { get; set; }
    public TakeawayPause? takeaway_pause { get; set; }
    public TakeawayBusy? takeaway_busy { get; set; }
    public PickupTimesInfo? pickup_times { get; set; }
    /// <summary>
    /// Defaults to true, so a payload that omits the field is treated as verified.
    /// </summary>
    public bool email_verified { get; set; } = true;

    public OpeningState? opening { get; set; }
}

public class OpeningState
{
    /// <summary>
    /// Defaults to true, so an OpeningState built without data reads as open.
    /// </summary>
    public bool open_now { get; set; } = true;
    public DateTime? opens_at { get; set; }
    public int opens_in_days { get; set; }
    public string opens_label { get; set; } = "";
    public DateTime? closes_at { get; set; }
    public DateTime? refresh_at { get; set; }
    public string timezone { get; set; } = "";

    /// <summary>
    /// Fixed to en-US so the day and month names stay English whatever culture the machine runs
    /// under.
    /// </summary>
    static readonly System.Globalization.CultureInfo English = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The weekday branches need opens_in_days of 2 or more, and only they convert opens_at to
    /// restaurant time. For example, 3 days gives "Closed now. Opens Thursday at 09:00.", and 10
    /// days gives the weekday, month name and day.
    /// </summary>
    public string ClosedDisplay
    {
        get
        {
            // Without both a time and its label no opening moment can be named, so only the bare
            // message is returned.
            if (opens_at == null || string.IsNullOrEmpty(opens_label)) return "Closed now.";
            if (opens_in_days == 0) return $"Closed now. Opens at {opens_label}.";
            if (opens_in_days == 1) return $"Closed now. Opens tomorrow at {opens_label}.";
            var local = TimeZoneUtil.ToRestaurant((DateTime)opens_at);
            if (opens_in_days < 7) return $"Closed now. Opens {local.ToString("dddd", English)} at {opens_label}.";
            return $"Closed now. Opens on {local.ToString("dddd, MMMM d", English)} at {opens_label}.";
        }
    }
}

/// <summary>
/// The result is meant as a timer interval for reloading the shop, clamped so the reload runs
/// neither too often nor too rarely.
/// </summary>
public static class TakeawayRush
{
    /// <summary>Nearest moment the opening window, pause, or busy break lifts — to re-check the shop.</summary>
    public static TimeSpan? RefreshDelay(OpeningState? opening, TakeawayPause pause, TakeawayBusy busy, DateTime nowUtc)
    {
        // Tracks the earliest candidate moment, in UTC, found so far.
        DateTime? next = null;
        // A pause or busy end time is considered only while that flag is set, so a stale
        // paused_until on an unpaused shop is ignored. The pause and busy arguments must not be
        // null, because their fields are read directly.
        foreach (var candidate in new[] { opening?.refresh_at, pause.paused ? pause.paused_until : null, busy.busy ? busy.busy_until : null })
        {
            if (candidate is null) continue;
            var at = TimeZoneUtil.AsUtc((DateTime)candidate);
            if (next is null || at < next) next = at;
        }
        if (next is null) return null;
        // One second is added so the re-check lands just after the change rather than on it. For
        // example, a pause ending 2 minutes from now gives 2m01s.
        var wait = next.Value - TimeZoneUtil.AsUtc(nowUtc) + TimeSpan.FromSeconds(1);
        // Moments already past, or under 30 seconds away, wait 30 seconds. A change 10 seconds out
        // therefore gives 30 seconds, not 11.
        if (wait < TimeSpan.FromSeconds(30)) return TimeSpan.FromSeconds(30);
        // Caps the wait at one day, so a far-off opening still triggers a daily refresh.
        return wait > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : wait;
    }
}

public class TakeawayPause
{
    public bool paused { get; set; }
    public DateTime? paused_until { get; set; }
    public bool paused_rest_of_day { get; set; }
    public string Display
    {
        get
        {
            // The checks run in order: the paused flag first, then rest-of-day, then an end time.
            // The rest-of-day text wins even when paused_until is also set.
            if (!paused) return "Taking take-away orders";
            if (paused_rest_of_day) return "Paused for the rest of today";
            return paused_until is { } until ? "Paused until " + TimeZoneUtil.Format(until, "HH:mm") : "Paused until you turn it back on";
        }
    }
}

public class TakeawayBusy
{
    public bool busy { get; set; }
    public int minutes { get; set; }
    public DateTime? busy_until { get; set; }
    public bool busy_rest_of_day { get; set; }
    public string Display
    {
        get
        {
            // Follows the same precedence as TakeawayPause.Display. The minutes value is shown as
            // the extra wait added to orders.
            if (!busy) return "Not busy";
            if (busy_rest_of_day) return $"Busy: +{minutes} min for the rest of today";
            return busy_until is { } until ? $"Busy: +{minutes} min until {TimeZoneUtil.Format(until, "HH:mm")}" : $"Busy: +{minutes} min until you turn it off";
        }
    }
}

public class PickupTimesInfo
{
    public bool later_times { get; set; }
}

public class TipsInfo
{
    public bool enabled { get; set; }
    public List<int> options { get; set; } = new();
    public bool custom_enabled { get; set; }
}

public class PriceAddon
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string method { get; set; } = "";
    public long value { get; set; }
    public int sort_order { get; set; }
}

public class OrderStats
{
    public int pending { get; set; }
    public int preparing { get; set; }
    public int ready { get; set; }
    public int today { get; set; }
    public long revenue { get; set; }
}

public class DashboardStats
{
    public int item_waiting { get; set; }
    public int item_cooking { get; set; }
    public int item_ready { get; set; }
    public int item_delivering { get; set; }
    public int item_served { get; set; }
    public int order_in_progress { get; set; }
    public int order_complete { get; set; }
    public int order_unpaid { get; set; }
    public int order_paid { get; set; }
    public long revenue_pending { get; set; }
    public long revenue_paid { get; set; }
}

public class Order
{
    public string order_id { get; set; } = "";
    public long restaurant_id { get; set; }
    public string? table_id { get; set; }
    public string table_name { get; set; } = "";
    public string status { get; set; } = "";
    public string payment_status { get; set; } = "";
    public string? customer_name { get; set; }
    public int? order_number { get; set; }

    public bool marked_paid { get; set; }
    public DateTime? paid_at { get; set; }

    public long total { get; set; }
    public long tip { get; set; }
    public long paid_amount { get; set; }
    public long refunded { get; set; }
    /// <summary>Money actually received: paid_amount − refunded.</summary>
    public long NetPaid => paid_amount - refunded;
    public string? refund_method { get; set; }
    public List<OrderRefund> refunds { get; set; } = new();
    public List<OrderPriceAddon> price_addons { get; set; } = new();
    /// <summary>Remaining amount that can be refunded now.</summary>
    public long refundable { get; set; }
    /// <summary>Backend reason a refund is blocked.</summary>
    public string? refund_blocked { get; set; }
    public string currency { get; set; } = "";
    public string notes { get; set; } = "";
    public List<OrderItem> items { get; set; } = new();
    public DateTime created_at { get; set; }
    public DateTime updated_at { get; set; }

    /// <summary>
    /// Keeps the last 8 characters upper-cased behind a '#'. An ID shorter than 8 characters is
    /// returned unchanged, with no '#'.
    /// </summary>
    public string ShortId => order_id.Length >= 8 ? "#" + order_id[^8..].ToUpper() : order_id;
    public string StatusLabel => status switch
    {
        "pending" => "In Progress",
        "preparing" => "Cooking",
        "ready" => "Ready to Serve",
        "completed" => "Completed",
        "cancelled" => "Cancelled",
        "timeout" => "Timed Out",
        _ => status
    };
    public bool IsTimedOut => status == "timeout";
    /// <summary>
    /// Two spaces separate the table name from the order number.
    /// </summary>
    public string TableDisplay => order_number != null ? $"{table_name}  T#{order_number}" : table_name;

    /// <summary>Older rows fall back to the table_id/customer_name shape.</summary>
    public string order_type { get; set; } = "";
    /// <summary>
    /// A recognised order_type wins. Otherwise a non-empty table_id or a null customer_name means
    /// "table", and any other case is "takeaway". The fallback never yields "counter", so a blank
    /// table_id with customer_name "Sam" becomes takeaway.
    /// </summary>
    public string OrderType => order_type is "table" or "counter" or "takeaway"
        ? order_type
        : (!string.IsNullOrEmpty(table_id) || customer_name == null ? "table" : "takeaway");
    public bool IsCounterOrder => OrderType == "counter";
    public bool IsTakeAwayOrder => OrderType == "takeaway";
    public string OrderTypeLabel => OrderType switch
    {
        "counter" => "Counter",
        "takeaway" => "Take Away",
        _ => "Table",
    };
    public string OrderTypeMark => OrderTypeLabel.ToUpperInvariant();

    public DateTime? pickup_at { get; set; }
    public string? customer_phone { get; set; }
    public bool HasPickup => pickup_at != null;
    /// <summary>Takeaway pickup time, converted to the restaurant's timezone.</summary>
    public string PickupDisplay => pickup_at is { } pickup ? "PICKUP " + TimeZoneUtil.Format(pickup, "HH:mm") : "";

    public string TimeDisplay => TimeZoneUtil.Format(created_at, "HH:mm");
    public string CreatedDisplay => TimeZoneUtil.Format(created_at, "yyyy-MM-dd HH:mm");
    /// <summary>
    /// A null items list counts as 0 items.
    /// </summary>
    public string ItemCount => $"{items?.Count ?? 0} items";
    public string TotalDisplay => CurrencyUtil.FormatCents(total);
    public string PaidDisplay => "Paid amount: " + CurrencyUtil.FormatCents(paid_amount);
    public bool HasRefunded => refunded > 0;
    public string RefundedDisplay => "Refunded: " + CurrencyUtil.FormatCents(refunded);
    public string NetPaidDisplay => "Net paid: " + CurrencyUtil.FormatCents(NetPaid);
    /// <summary>Amount received beyond the order total.</summary>
    public long RefundStartsAt => Math.Max(NetPaid - total, 0);
    /// <summary>
    /// Each item price is treated as cents and rounded with Math.Round's default to-even rule. It
    /// is multiplied by the quantity left after cancellations, floored at 0. For example, price
    /// 450, quantity 3 and 1 cancelled add 900. A null items list gives 0.
    /// </summary>
    public long SubtotalCents => (items ?? new List<OrderItem>()).Sum(i => (long)Math.Round(i.price) * Math.Max(0, i.quantity - i.qty_cancelled));

    /// <summary>
    /// Builds the receipt rows by adding each addon to a running total that starts from
    /// SubtotalCents. Addons are taken in list order, not re-sorted by sort_order. For example, a
    /// 1000 subtotal with addons of +100 and −50 gives rows ending at 1100 and 1050. A null list
    /// gives no rows.
    /// </summary>
    public List<OrderAddonLine> AddonLines()
    {
        var lines = new List<OrderAddonLine>();
        var running = SubtotalCents;
        foreach (var addon in price_addons ?? new List<OrderPriceAddon>())
        {
            running += addon.amount_cents;
            lines.Add(new OrderAddonLine { name = addon.name, amount_cents = addon.amount_cents, subtotal_after_cents = running });
        }
        return lines;
    }
    /// <summary>
    /// Only completed and timed-out orders count as finished here, so a cancelled order is still
    /// incompleted.
    /// </summary>
    public bool IsIncompleted => status is not "completed" and not "timeout";
    /// <summary>
    /// The payment status must equal "paid". marked_paid only changes the wording between two paid
    /// labels.
    /// </summary>
    public string PaymentLabel => payment_status == "paid" ? (marked_paid ? "Paid (marked)" : "Paid") : "Unpaid";
    public bool IsPaid => payment_status == "paid";
    /// <summary>
    /// Every status other than the three terminal ones, including unknown values, reads "In
    /// Progress".
    /// </summary>
    public string ProgressLabel => status switch
    {
        "completed" => "Completed",
        "cancelled" => "Cancelled",
        "timeout" => "Timed Out",
        _ => "In Progress",
    };

    public string print_status { get; set; } = "";
    public DateTime? print_at { get; set; }
    /// <summary>
    /// Print actions are offered only within 24 hours of creation.
    /// </summary>
    public static readonly TimeSpan TicketWindow = TimeSpan.FromHours(24);
    public bool IsPrintPending => print_status == "pending";
    public bool IsPartiallyPrinted => print_status == "partial";
    public bool IsPrinting => print_status == "printing";
    public bool IsPrinted => print_status == "printed";
    public bool IsPrintSkipped => print_status == "skipped";
    public bool IsPrintScheduled => print_status == "scheduled";
    public bool IsPrintingOrScheduled => IsPrinting || IsPrintScheduled;
    public bool HasPrintStatus => IsPrintPending || IsPartiallyPrinted || IsPrinting || IsPrinted || IsPrintSkipped || IsPrintScheduled;
    /// <summary>
    /// Measured against the current clock, so this and the Can* flags below turn false as time
    /// passes even when the order data does not change.
    /// </summary>
    public bool IsPastTicketWindow => DateTime.UtcNow - TimeZoneUtil.AsUtc(created_at) > TicketWindow;
    /// <summary>
    /// A skipped ticket can be forced to print but not skipped again. A ticket that is currently
    /// printing allows neither action.
    /// </summary>
    public bool CanForcePrint => (IsPrintPending || IsPartiallyPrinted || IsPrintSkipped || IsPrintScheduled) && !IsPastTicketWindow;
    public bool CanDontPrint => (IsPrintPending || IsPartiallyPrinted || IsPrintScheduled) && !IsPastTicketWindow;
    public bool CanReprint => IsPrinted && !IsPastTicketWindow;
    /// <summary>
    /// A scheduled ticket with no print_at falls back to the pending text, and an unknown status
    /// gives an empty label.
    /// </summary>
    public string PrintLabel => print_status switch
    {
        "pending" => "Kitchen Print Pending",
        "partial" => "Kitchen Partially Printed",
        "printing" => "Kitchen Printing",
        "printed" => "Kitchen Printed",
        "skipped" => "Kitchen Print Cancelled",
        "scheduled" => print_at is { } scheduledAt ? "Kitchen Print at " + TimeZoneUtil.Format(scheduledAt, "HH:mm") : "Kitchen Print Pending",
        _ => "",
    };
    /// <summary>
    /// Pending, scheduled and unknown statuses all rank 0, below partial (1) up to printed (4).
    /// </summary>
    public int PrintRank => print_status switch
    {
        "partial" => 1,
        "printing" => 2,
        "skipped" => 3,
        "printed" => 4,
        _ => 0,
    };
}

public class CompleteAllCount
{
    public int count { get; set; }
    public int later { get; set; }
    /// <summary>
    /// Kept as the raw string it arrives as.
    /// </summary>
    public string as_of { get; set; } = "";
}

public class CompleteAllResult
{
    public int completed { get; set; }
    public int later { get; set; }
}

public class RefundResult
{
    public long amount { get; set; }
    public string status { get; set; } = "";
}

public class OrderPriceAddon
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public long amount_cents { get; set; }
    public int sort_order { get; set; }
    public string AmountDisplay => CurrencyUtil.FormatCents(amount_cents);
}

/// <summary>Priced rows for the receipt price-addon table.</summary>
public class OrderAddonLine
{
    public string name { get; init; } = "";
    public long amount_cents { get; init; }
    public long subtotal_after_cents { get; init; }
    public string AmountDisplay => CurrencyUtil.FormatCents(amount_cents);
    public string SubtotalAfterLabel => "Subtotal after " + name;
    public string SubtotalAfterDisplay => CurrencyUtil.FormatCents(subtotal_after_cents);
}

public class OrderRefund
{
    public long amount { get; set; }
    public DateTime created_at { get; set; }
    public string AmountDisplay => CurrencyUtil.FormatCents(amount);
    public string TimeDisplay => TimeZoneUtil.Format(created_at, "yyyy-MM-dd HH:mm");
    public string Display => AmountDisplay + " · " + TimeDisplay;
}

public class OrderItem
{
    public string id { get; set; } = "";
    public string order_id { get; set; } = "";
    public string name { get; set; } = "";
    public double price { get; set; }
    public int quantity { get; set; }
    public int qty_pending { get; set; }
    public int qty_preparing { get; set; }
    public int qty_ready { get; set; }
    public int qty_delivering { get; set; }
    public int qty_cancelled { get; set; }
    public string notes { get; set; } = "";
    public List<DishAssignment> assignments { get; set; } = new();
    public List<ServedDish> served { get; set; } = new();
}

public class ServedDish
{
    public string staff_name { get; set; } = ""; // staff who served it
    public string chef_name { get; set; } = ""; // chef who cooked it
    public DateTime served_at { get; set; }
}

public class DishAssignment
{
    public string id { get; set; } = "";
    public string? staff_id { get; set; }
    public string? staff_name { get; set; }
    public string chef_id { get; set; } = "";
    public string chef_name { get; set; } = "";
    public string stage { get; set; } = ""; // cooking | delivering | served | cancelled
}

public class DishRow
{
    public string ItemId { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Status { get; set; } = "";
    public double Price { get; set; }
    public string? ChefName { get; set; }
    public string? StaffName { get; set; }
    public DateTime? ServedAt { get; set; }
    /// <summary>
    /// A collapsed group shows no price, notes or actions, only the "+N more" text.
    /// </summary>
    public int More { get; set; } // >0: collapsed group ("+N more"), display-only
    public string Notes { get; set; } = "";

    /// <summary>Shows the notes row for the first item of a notes group only.</summary>
    public string NotesDisplay => More <= 0 && !string.IsNullOrWhiteSpace(Notes) ? "⚠ " + Notes.Trim() : "";

    public string PriceDisplay => More > 0 ? "" : CurrencyUtil.FormatCents(Price);
    public string StatusLabel => Status switch
    {
        "waiting" => "Waiting",
        "cooking" => "Cooking",
        "ready-to-serve" => "Ready to Serve",
        "delivering" => "Delivering",
        "served" => "Served",
        "cancelled" => "Cancelled",
        "not-served" => "Not served",
        _ => Status,
    };
    /// <summary>
    /// Collapsed rows and rows already in a final state (served, cancelled, not-served) cannot be
    /// cancelled.
    /// </summary>
    public bool CanCancel => More == 0 && Status is not ("served" or "cancelled" or "not-served");
    /// <summary>
    /// The "or" pattern binds tighter than "&amp;&amp;", so this reads as More == 0 and the status
    /// being one of the four open stages.
    /// </summary>
    public bool CanComplete => More == 0 && Status is "waiting" or "cooking" or "ready-to-serve" or "delivering";
    /// <summary>
    /// A collapsed count wins over everything else. A chef or staff name is shown only for its own
    /// stage. Any other status gives an empty string.
    /// </summary>
    public string SubInfo => More > 0 ? $"+{More:N0} more" :
        (Status == "cooking" && !string.IsNullOrEmpty(ChefName)) ? "Chef: " + ChefName :
        Status == "delivering" && !string.IsNullOrEmpty(StaffName) ? "Staff: " + StaffName :
        Status == "served" ? ServedInfo : "";
    string ServedInfo
    {
        get
        {
            var parts = new List<string>();
            // The serve time appears only alongside a staff name. Both parts are joined with " ·
            // ", and the result is empty when neither name is set.
            if (!string.IsNullOrEmpty(StaffName)) parts.Add("Served by " + StaffName + (ServedAt is { } at ? " at " + TimeZoneUtil.Format(at, "HH:mm") : ""));
            if (!string.IsNullOrEmpty(ChefName)) parts.Add("Chef: " + ChefName);
            return string.Join(" · ", parts);
        }
    }
}

public class Category
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public int sort_order { get; set; }
}

public class MenuItem
{
    public string id { get; set; } = "";
    public long restaurant_id { get; set; }
    /// <summary>
    /// A whole number of cents, so it cannot be negative.
    /// </summary>
    public uint price { get; set; } // cents
    public string? category_id { get; set; }
    public string name { get; set; } = "";
    public string description { get; set; } = "";
    public string image_url { get; set; } = "";
    public bool available { get; set; } = true;
    public int sort_order { get; set; }
    public DateTime created_at { get; set; }
    public DateTime updated_at { get; set; }

    public bool sold_out { get; set; }
    public DateTime? sold_out_until { get; set; }
    public bool sold_out_rest_of_day { get; set; }

    public string PriceDisplay => CurrencyUtil.FormatCents(price);
    /// <summary>Active right now; a sold_out=true with no sold_out_until never goes stale.</summary>
    public bool IsSoldOut => sold_out && (sold_out_until is not { } until || TimeZoneUtil.AsUtc(until) > DateTime.UtcNow);
    /// <summary>
    /// The rest-of-day wording is used only when an end time exists. With no end time the text
    /// always reads "until turned back on".
    /// </summary>
    public string SoldOutDisplay => !IsSoldOut ? "In Stock"
        : sold_out_until is { } until
            ? (sold_out_rest_of_day ? "Sold out · rest of today" : "Sold out · until " + TimeZoneUtil.Format(until, "HH:mm"))
            : "Sold out · until turned back on";
    /// <summary>Sold-out rows with the earliest expiry first (sort key for the Menu screen).</summary>
    public DateTime SoldOutSortKey => !IsSoldOut ? DateTime.MinValue
        : sold_out_until is { } until ? TimeZoneUtil.AsUtc(until) : DateTime.MaxValue;
}

public class SoldOutChange
{
    public string id { get; set; } = "";
    public bool sold_out { get; set; }
    public DateTime? sold_out_until { get; set; }
    public bool sold_out_rest_of_day { get; set; }
}

public class SoldOutChanges
{
    public List<SoldOutChange> items { get; set; } = new();
}

public class UploadedImage
{
    public string image_url { get; set; } = "";
}

public class Table
{
    public const string KindTable = "table";
    public const string KindCounter = "counter";

    public string id { get; set; } = "";
    public string name { get; set; } = "";
    /// <summary>
    /// Defaults to 4 seats. Counters ignore this value when shown.
    /// </summary>
    public int capacity { get; set; } = 4;
    /// <summary>"table" or "counter" — a counter is a serving point, not a seat; no capacity.</summary>
    public string kind { get; set; } = Table.KindTable;

    /// <summary>
    /// Any kind other than "counter", including an empty or unknown string, counts as a table.
    /// </summary>
    public bool IsCounter => kind == Table.KindCounter;
    public bool IsTable => !IsCounter;
    public string DetailLabel => IsCounter ? "Counter" : $"Capacity: {capacity}";
}

/// <summary>One day of the revenue chart, heights already normalized by the page.</summary>
public class StatBar
{
    public string Label { get; set; } = "";
    public double Value { get; set; }
    /// <summary>
    /// A fraction of the tallest bar in the range, set by the caller.
    /// </summary>
    public double BarHeight { get; set; } // relative to the tallest bar in the range
    public string ValueLabel { get; set; } = "";
}

public class Plan
{
    public int plan_id { get; set; }
    public string plan_name { get; set; } = "";
    public int table_capacity { get; set; }
    public int menu_capacity { get; set; }
    public uint price { get; set; } // cents
}

/// <summary>Limited view of `/api/manager/service-info` — only status/trial_ends_at.</summary>
public class ServiceInfo
{
    public string status { get; set; } = "none";
    public string? trial_ends_at { get; set; }
}

/// <summary>Full `/api/manager/service-info`.</summary>
public class ServiceInfoFull
{
    public string status { get; set; } = "none"; // trial | active | past_due | canceled | cancel_at_period_end | none
    public int plan_id { get; set; }
    public int next_plan_id { get; set; }
    public string? plan_name { get; set; }
    public bool is_service_active { get; set; }
    public bool is_subscribed { get; set; }
    public string? trial_ends_at { get; set; }
    public string? current_subscription_end_at { get; set; }
    public string trial_status { get; set; } = "not_start"; // not_start | active | ended
    public bool has_unpaid_invoice { get; set; }
    public long unpaid_due_cents { get; set; }
    public List<Plan> plans { get; set; } = new();

    /// <summary>When service stops: whichever of the trial / paid period ends sooner.</summary>
    public string? ServiceStopAt =>
        string.IsNullOrEmpty(current_subscription_end_at) || string.CompareOrdinal(current_subscription_end_at, trial_ends_at) <= 0
            ? trial_ends_at
            : current_subscription_end_at;

    /// <summary>Shown during the trial, and for an active plan that is not subscribed.</summary>
    public bool ShowServiceStopBanner =>
        !string.IsNullOrEmpty(ServiceStopAt) && (status == "trial" || (status == "active" && !is_subscribed));
}
