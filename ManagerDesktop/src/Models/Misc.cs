/*
 * Shapes for billing JSON: credit history, checkout and subscription replies, paged invoices and
 * saved cards. Read-only display properties turn the raw fields into table text. Amounts go to
 * CurrencyUtil.FormatCents as cents in "usd", and times go through TimeZoneUtil.Format. A missing
 * plan or a zero amount shows "—".
 */
using System.Text.Json.Serialization;

namespace ManagerDesktop.Models;

public class CreditEntry
{
    public string type { get; set; } = "";
    public string? direction { get; set; }
    public double amount { get; set; }
    public DateTime created_at { get; set; }
    public string? plan_name { get; set; }

    /// <summary>
    /// An explicit direction of "add" wins. Only when direction is absent do the purchase types
    /// "buy_credits" and "Buy" count as additions, and every other entry counts as a deduction.
    /// </summary>
    public bool IsAdd => direction == "add" || (direction is null && (type == "buy_credits" || type == "Buy"));
    /// <summary>
    /// The sign comes only from IsAdd and the size only from Math.Abs, so an entry with direction
    /// "add" and amount -500 still shows "+" with 500 cents formatted.
    /// </summary>
    public string AmountDisplay => (IsAdd ? "+" : "-") + Services.CurrencyUtil.FormatCents(Math.Abs(amount), "usd");
    public string DateDisplay => Services.TimeZoneUtil.Format(created_at, "yyyy-MM-dd HH:mm:ss");
    public string PlanDisplay => plan_name ?? "—";
}

public class CreditsData
{
    public uint credits_balance { get; set; }
    public List<CreditEntry> history { get; set; } = new();
}

public class CheckoutUrlResponse
{
    public string url { get; set; } = "";
}

public class SubscribeResult
{
    public bool is_subscribed { get; set; }
    public int? plan_id { get; set; }
    public string? current_subscription_end_at { get; set; }
    public string? next_billing_time { get; set; }
    public string? checkout_url { get; set; }
}

public class InvoiceEntry
{
    public long id { get; set; }
    public uint credits_used { get; set; }
    public uint due_amount { get; set; }
    public uint total_amount { get; set; }
    public bool is_paid { get; set; }
    public DateTime? cover_starts_at { get; set; }
    public DateTime? cover_ends_at { get; set; }
    public DateTime created_at { get; set; }
    public string? plan_name { get; set; }

    /// <summary>
    /// Only the start of the cover period is shown; without a start the cell shows "—" even when an
    /// end exists.
    /// </summary>
    public string CoverPeriodDisplay => cover_starts_at.HasValue
        ? Services.TimeZoneUtil.Format(cover_starts_at.Value, "yyyy-MM-dd")
        : "—";
    public string PaidDisplay => is_paid ? "Yes" : "No";
    public string DateDisplay => Services.TimeZoneUtil.Format(created_at, "yyyy-MM-dd HH:mm:ss");
    public string TotalDisplay => Services.CurrencyUtil.FormatCents(total_amount, "usd");
    public string CreditsUsedDisplay => credits_used > 0 ? Services.CurrencyUtil.FormatCents(credits_used, "usd") : "—";
    public string DueAmountDisplay => due_amount > 0 ? Services.CurrencyUtil.FormatCents(due_amount, "usd") : "—";
    public string PlanDisplay => plan_name ?? "—";
}

public class InvoicesResponse
{
    public List<InvoiceEntry> invoices { get; set; } = new();
    public int total { get; set; }
    public int page { get; set; }
    public int total_pages { get; set; }
}

public class PaymentMethod
{
    public string id { get; set; } = "";
    public string card_brand { get; set; } = "";
    public string card_last4 { get; set; } = "";
    public int card_exp_month { get; set; }
    public int card_exp_year { get; set; }
    public string status { get; set; } = "active";
    public DateTime created_at { get; set; }

    /// <summary>
    /// The brand's first letter is upper-cased and the rest is kept, so "visa" with last4 "4242"
    /// reads "Visa •••• 4242"; an empty brand falls back to "Card".
    /// </summary>
    public string DisplayName => !string.IsNullOrEmpty(card_brand)
        ? $"{char.ToUpper(card_brand[0])}{card_brand[1..]} •••• {card_last4}"
        : $"Card •••• {card_last4}";

    public string AddedDisplay => Services.TimeZoneUtil.Format(created_at, "yyyy-MM-dd HH:mm:ss");
    public bool HasExpiry => card_exp_month > 0 && card_exp_year > 0;
    /// <summary>
    /// Month 3 and year 2027 give "Expires 03/27"; a zero month or year leaves the text empty.
    /// </summary>
    public string ExpiryDisplay => HasExpiry
        ? $"Expires {card_exp_month:D2}/{card_exp_year % 100:D2}"
        : "";

    public bool IsFailed => status == "failed";

    /// <summary>
    /// Any status other than exactly "failed", an unknown one included, counts as active.
    /// </summary>
    public bool IsActive => !IsFailed;
}
