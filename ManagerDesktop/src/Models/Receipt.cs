/*
 * Receipt JSON holds order lines, cancelled lines and add-ons, with money as whole cents in a
 * currency that defaults to "usd". A header carries the restaurant's printed details. The replies
 * here fetch a receipt with its share links or save its header format.
 */
namespace ManagerDesktop.Models;

public class Receipt
{
    public int? order_number { get; set; }
    public bool is_takeaway { get; set; }
    public ReceiptHeader header { get; set; } = new();
    public string order_id { get; set; } = "";
    public string destination { get; set; } = "";
    public string placed_at_text { get; set; } = "";
    public List<ReceiptLine> items { get; set; } = new();
    public List<ReceiptLine> cancelled { get; set; } = new();
    public List<ReceiptAddon> addons { get; set; } = new();
    public long subtotal_cents { get; set; }
    public long fees_cents { get; set; }
    public long tip_cents { get; set; }
    public long total_cents { get; set; }
    public long net_paid_cents { get; set; }
    public bool paid { get; set; }
    public string file_name { get; set; } = "";
    public string currency { get; set; } = "usd";
}

public class ReceiptLine
{
    public string name { get; set; } = "";
    public int quantity { get; set; }
    public long line_total_cents { get; set; }
}

public class ReceiptAddon
{
    public string name { get; set; } = "";
    public long amount_cents { get; set; }
}

public static class ReceiptTotalStyle
{
    public const string Normal = "normal";
    public const string Large = "large";

    /// <summary>
    /// The match is case-sensitive: only exactly "large" stays large, and anything else, null
    /// included, becomes "normal".
    /// </summary>
    public static string Normalise(string style) => style == Large ? Large : Normal;
}

public class ReceiptHeader
{
    public string company_name { get; set; } = "";
    public string address { get; set; } = "";
    public string phone { get; set; } = "";
    public string email { get; set; } = "";
    public string website { get; set; } = "";
    public string extra_text { get; set; } = "";
    public string footer { get; set; } = "";
    public string total_style { get; set; } = ReceiptTotalStyle.Normal;
}

public class ReceiptResponse
{
    public Receipt receipt { get; set; } = new();
    public string receipt_url { get; set; } = "";
    public string restaurant_url { get; set; } = "";
    public string order_id { get; set; } = "";
    public DateTime? link_expires_at { get; set; }

    /// <summary>
    /// A missing expiry never counts as expired. A stored time is turned to UTC before the
    /// comparison, and ToUniversalTime takes a time of unspecified kind as local.
    /// </summary>
    public bool LinkExpired => link_expires_at is { } e && e.ToUniversalTime() < DateTime.UtcNow;
}

public class ReceiptFormatResponse
{
    public bool saved { get; set; }
    public ReceiptHeader format { get; set; } = new();
    /// <summary>
    /// Unlike format, this is nullable, so a reply can carry a saved format without defaults.
    /// </summary>
    public ReceiptHeader? defaults { get; set; }
}
