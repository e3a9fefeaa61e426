/*
 * Sales report shapes: per-day counts of orders, cancellations and dishes, with revenue and tips
 * in cents and each day flagged live or not. There is also one page of order search results with
 * its total, offset, groups and an optional target order's position and group.
 */
namespace ManagerDesktop.Models;

public class DailyStatsRow
{
    public string day { get; set; } = "";
    public string currency { get; set; } = "";
    public long orders { get; set; }
    public long orders_cancelled { get; set; }
    public long revenue_cents { get; set; }
    public long tips_cents { get; set; }
    public long dishes { get; set; }
    public bool live { get; set; }
}

public class DailyStatsResponse
{
    public string from { get; set; } = "";
    public string to { get; set; } = "";
    public string live_from { get; set; } = "";
    public List<DailyStatsRow> days { get; set; } = new();
}

public class OrderSearchPage
{
    public List<Order> orders { get; set; } = new();
    public int total { get; set; }
    public int offset { get; set; }
    public List<int> groups { get; set; } = new();
    public OrderSearchTarget? target { get; set; }
}

public class OrderSearchTarget
{
    public string order_id { get; set; } = "";
    public int position { get; set; }
    public int group { get; set; }
    public DateTime created_at { get; set; }
    public bool on_day { get; set; }
}
