// Stand-in for the backend server: its in-memory state (seeded from a JSON file) and the order
// rules the program's client code expects (shared/server-contract.md §6). Not the real server.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StubServer;

// Member names are the wire names (the stand-in serialises with no naming policy).
public sealed class Category { public string id { get; set; } = ""; public string name { get; set; } = ""; public int sort_order { get; set; } }

public sealed class MenuItem
{
    public string id { get; set; } = "";
    public long restaurant_id { get; set; }
    public uint price { get; set; }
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
    [JsonIgnore] public byte[]? Image;
    [JsonIgnore] public string ImageType = "application/octet-stream";
    [JsonIgnore] public DateTime ImageAt;
    public object SoldOutChange() => new { id, sold_out, sold_out_until, sold_out_rest_of_day };
}

public sealed class Table { public string id { get; set; } = ""; public string name { get; set; } = ""; public int capacity { get; set; } = 4; public string kind { get; set; } = "table"; }

public sealed class Printer
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public bool enabled { get; set; } = true;
    public string protocol { get; set; } = "desktop_agent";
    public string address { get; set; } = "";
    public string mac { get; set; } = "";
    public int paper_columns { get; set; } = 48;
    public string media_type { get; set; } = "application/octet-stream";
    public int copies { get; set; } = 1;
    public List<string> devices { get; set; } = new();
    public List<string> shares_hardware_with { get; set; } = new();
}

public sealed class Assignment { public string id { get; set; } = ""; public string? staff_id { get; set; } public string? staff_name { get; set; } public string chef_id { get; set; } = ""; public string chef_name { get; set; } = ""; public string stage { get; set; } = ""; }
public sealed class ServedDish { public string staff_name { get; set; } = ""; public string chef_name { get; set; } = ""; public DateTime served_at { get; set; } }
public sealed class Refund { public long amount { get; set; } public DateTime created_at { get; set; } }

public sealed class OrderItem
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
    public List<Assignment> assignments { get; set; } = new();
    public List<ServedDish> served { get; set; } = new();
}

public sealed class Order
{
    public string order_id { get; set; } = "";
    public long restaurant_id { get; set; }
    public string? table_id { get; set; }
    public string table_name { get; set; } = "";
    public string status { get; set; } = "pending";
    public string payment_status { get; set; } = "unpaid";
    public string? customer_name { get; set; }
    public int? order_number { get; set; }
    public bool marked_paid { get; set; }
    public DateTime? paid_at { get; set; }
    public long total { get; set; }
    public long tip { get; set; }
    public long paid_amount { get; set; }
    public long refunded { get; set; }
    public string? refund_method { get; set; }
    public List<Refund> refunds { get; set; } = new();
    public List<object> price_addons { get; set; } = new();
    public long refundable { get; set; }
    public string? refund_blocked { get; set; }
    public string currency { get; set; } = "";
    public string notes { get; set; } = "";
    public List<OrderItem> items { get; set; } = new();
    public DateTime created_at { get; set; }
    public DateTime updated_at { get; set; }
    public string order_type { get; set; } = "";
    public DateTime? pickup_at { get; set; }
    public string? customer_phone { get; set; }
    public string print_status { get; set; } = "";
    public DateTime? print_at { get; set; }
    // The jobs of the latest dispatch and their acks; print_status follows them.
    [JsonIgnore] public Dictionary<string, bool?> Jobs = new();
    [JsonIgnore] public bool Done => status is "completed" or "timeout";
    [JsonIgnore] public bool Open => status is "pending" or "preparing" or "ready";
    [JsonIgnore] public int PrintRank => print_status switch { "partial" => 1, "printing" => 2, "skipped" => 3, "printed" => 4, _ => 0 };
}

public sealed class ServedRow
{
    public string id { get; set; } = "";
    public long restaurant_id { get; set; }
    public string staff_name { get; set; } = "";
    public string order_id { get; set; } = "";
    public string order_item_id { get; set; } = "";
    public string order_item_name { get; set; } = "";
    public DateTime served_at { get; set; }
    public string table_name { get; set; } = "";
    public string chef_name { get; set; } = "";
}

public sealed class Account
{
    public string id { get; set; } = "";
    public string name { get; set; } = "";
    public string username { get; set; } = "";
    public string email { get; set; } = "";
    public string role { get; set; } = "";
    public string password { get; set; } = "";
    public DateTime created_at { get; set; }
}

public sealed class Session
{
    public string Token = "";
    public Account? User;          // null for a print-agent session
    public string? AgentId;
    public string DeviceId = "", AppType = "", DeviceLabel = "";
    public DateTime CreatedAt, LastSeenAt;
    public string? ClosedWhy;      // the notice a closed session's requests get
}

// Member names are the case-sensitive WebSocket payload names.
public sealed record PauseState(bool paused, DateTime? paused_until, bool paused_rest_of_day);
public sealed record BusyState(bool busy, int minutes, DateTime? busy_until, bool busy_rest_of_day);

public sealed class Agent { public string Id = "", Label = "", DeviceToken = ""; }

public sealed class Seed
{
    public sealed class Rest { public long id { get; set; } public string name { get; set; } = ""; public string url { get; set; } = ""; public string currency { get; set; } = "usd"; public string timezone { get; set; } = "UTC"; public string address { get; set; } = ""; public string phone { get; set; } = ""; public string email { get; set; } = ""; public string website { get; set; } = ""; }
    public sealed class Billing { public List<JsonElement> plans { get; set; } = new(); public uint credits_balance { get; set; } public List<JsonElement> credits_history { get; set; } = new(); public List<JsonElement> invoices { get; set; } = new(); }
    public Rest restaurant { get; set; } = new();
    public Account manager { get; set; } = new();
    public List<Account> staff { get; set; } = new();
    public List<Category> categories { get; set; } = new();
    public List<MenuItem> menu_items { get; set; } = new();
    public List<Table> tables { get; set; } = new();
    public List<Printer> printers { get; set; } = new();
    public Billing billing { get; set; } = new();
}

public sealed class StubState
{
    public readonly object Gate = new();
    public string BaseUrl = "";
    public readonly Seed.Rest R;
    public readonly Seed.Billing Bill;
    public readonly TimeZoneInfo Zone;
    public readonly List<Account> Accounts = new();
    public readonly List<Category> Categories;
    public readonly List<MenuItem> Items;
    public readonly List<Table> Tables;
    public readonly List<Printer> Printers;
    public readonly List<Order> Orders = new();
    public readonly List<ServedRow> Served = new();
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly List<Agent> Agents = new();
    public readonly List<object> AgentMessages = new();
    public readonly List<object> Acks = new();
    public readonly Dictionary<string, (string OrderId, string PrinterId)> JobOrders = new();
    public PauseState Pause = new(false, null, false);
    public BusyState Busy = new(false, 0, null, false);
    public PrinterFarm? Farm;
    public int PickupWindowMinutes = 60, PickupWindowOrders = 0;
    public bool CatchUp = true;
    public string ServiceStatus = "none";
    public DateTime? RepairDoneAt;
    public int NextOrderNumber = 1;
    public readonly Hub Hub;

    public StubState(Seed s)
    {
        R = s.restaurant;
        Bill = s.billing;
        Zone = TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrEmpty(R.timezone) ? "UTC" : R.timezone);
        var now = Now();
        s.manager.role = "manager";
        foreach (var a in s.staff.Prepend(s.manager))
        {
            if (a.id == "") a.id = NewId();
            a.created_at = now;
            Accounts.Add(a);
        }
        Categories = s.categories;
        Items = s.menu_items;
        foreach (var i in Items) { i.restaurant_id = R.id; i.created_at = i.updated_at = now; if (i.id == "") i.id = NewId(); }
        Tables = s.tables;
        Printers = s.printers;
        Hub = new Hub(this);
    }

    public static StubState Load(string seedPath) =>
        new(JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("empty seed"));

    // Whole seconds: the client's history compares times at second precision, and the since/after
    // cursor is sent back at that precision.
    public static DateTime Now() { var t = DateTime.UtcNow; return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc); }
    public static string NewId() => Guid.NewGuid().ToString();
    public Account Manager => Accounts.First(a => a.role == "manager");

    // ── restaurant days ──
    public DateTime LocalNow() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone);
    public DateTime Today() => LocalNow().Date;
    public DateTime DayStartUtc(DateTime localDay) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localDay.Date, DateTimeKind.Unspecified), Zone);
    public string LocalText(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(utc, Zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    public IEnumerable<Order> TodaysOrders() { var from = DayStartUtc(Today()); return Orders.Where(o => o.created_at >= from); }

    // An end time for the wire "length" values; null for "indefinitely". "today" ends at the
    // restaurant's next midnight.
    public (DateTime? Until, bool RestOfDay) Until(string length)
    {
        var now = Now();
        TimeSpan? span = length switch
        {
            "20m" => TimeSpan.FromMinutes(20), "30m" => TimeSpan.FromMinutes(30), "45m" => TimeSpan.FromMinutes(45),
            "1h" => TimeSpan.FromHours(1), "1h30m" => TimeSpan.FromMinutes(90), "2h" => TimeSpan.FromHours(2),
            "2h30m" => TimeSpan.FromMinutes(150), "3h" => TimeSpan.FromHours(3), "4h" => TimeSpan.FromHours(4),
            _ => null,
        };
        if (span is { } s) return (now + s, false);
        if (length == "today") return (DayStartUtc(Today().AddDays(1)), true);
        return (null, false);
    }

    // ── orders ──
    public static string Stage(string stage) => stage switch
    {
        "waiting" => "qty_pending", "cooking" => "qty_preparing", "ready-to-serve" => "qty_ready", "delivering" => "qty_delivering", _ => "",
    };

    public static int Get(OrderItem i, string f) => f switch { "qty_pending" => i.qty_pending, "qty_preparing" => i.qty_preparing, "qty_ready" => i.qty_ready, _ => i.qty_delivering };
    public static void Add(OrderItem i, string f, int d)
    {
        switch (f) { case "qty_pending": i.qty_pending += d; break; case "qty_preparing": i.qty_preparing += d; break; case "qty_ready": i.qty_ready += d; break; default: i.qty_delivering += d; break; }
    }

    // The assignment stage names the client reads for each unit stage.
    public static string AssignStage(string f) => f switch { "qty_preparing" => "preparing", "qty_ready" => "ready", "qty_delivering" => "delivering", _ => "" };

    // Takes one unit off a stage; it becomes served (a history row) or cancelled.
    public void TakeUnit(Order o, OrderItem it, string field, bool serve, string actor)
    {
        Add(it, field, -1);
        var a = it.assignments.FirstOrDefault(x => x.stage == AssignStage(field));
        if (a != null) it.assignments.Remove(a);
        if (!serve) { it.qty_cancelled++; return; }
        var at = Now();
        it.served.Add(new ServedDish { staff_name = a?.staff_name ?? actor, chef_name = a?.chef_name ?? "", served_at = at });
        Served.Add(new ServedRow
        {
            id = NewId(), restaurant_id = R.id, staff_name = a?.staff_name ?? actor, order_id = o.order_id, order_item_id = it.id,
            order_item_name = it.name, served_at = at, table_name = o.table_name != "" ? o.table_name : o.customer_name ?? "", chef_name = a?.chef_name ?? "",
        });
    }

    // Totals, refundable and status follow the items; every change moves updated_at.
    public void Recompute(Order o)
    {
        long sub = o.items.Sum(i => (long)Math.Round(i.price) * Math.Max(0, i.quantity - i.qty_cancelled));
        o.total = sub + o.tip;
        o.refundable = string.IsNullOrEmpty(o.refund_method) ? 0 : Math.Max(0, o.paid_amount - o.refunded);
        int live = o.items.Sum(i => i.quantity - i.qty_cancelled);
        int pending = o.items.Sum(i => i.qty_pending), cooking = o.items.Sum(i => i.qty_preparing);
        int readyish = o.items.Sum(i => i.qty_ready + i.qty_delivering);
        if (o.status != "timeout")
            o.status = live == 0 ? "cancelled"
                : pending + cooking + readyish == 0 ? "completed"
                : cooking > 0 ? "preparing"
                : readyish > 0 && pending == 0 ? "ready"
                : "pending";
        o.updated_at = Now();
    }

    public object Ticket(Order o, bool reprint) => new
    {
        restaurant_name = R.name, o.order_id, o.order_number, is_takeaway = o.order_type == "takeaway",
        destination = Destination(o), o.notes, timezone = R.timezone, placed_at = o.created_at,
        placed_at_text = LocalText(o.created_at), pickup_at_text = o.pickup_at is { } p ? LocalText(p) : "", reprint,
        items = o.items.Where(i => i.quantity - i.qty_cancelled > 0).Select(i => new { quantity = i.quantity - i.qty_cancelled, i.name, i.notes }),
    };

    public static string Destination(Order o) => o.order_type == "takeaway"
        ? "Take away" + (string.IsNullOrEmpty(o.customer_name) ? "" : " · " + o.customer_name)
        : o.table_name;

    // One job per enabled printer, to the newest connected print agent. With no agent connected
    // the order waits as "pending" (force-print sends it again).
    public void Dispatch(Order o, bool reprint)
    {
        o.Jobs.Clear();
        var printers = Printers.Where(p => p.enabled).ToList();
        if (printers.Count == 0) { o.print_status = ""; return; }
        if (!Hub.AnyAgent) { o.print_status = "pending"; return; }
        foreach (var p in printers)
        {
            var job = NewId();
            o.Jobs[job] = null;
            JobOrders[job] = (o.order_id, p.id);
            Hub.ToNewestAgent("print_ticket", new
            {
                job_id = job, printer_id = p.id, printer_name = p.name, p.address, p.paper_columns, p.media_type, p.copies,
                ticket = Ticket(o, reprint),
            });
        }
        o.print_status = "printing";
        Hub.Broadcast("print_jobs_changed", null);
    }

    public void OnAck(string jobId, bool ok, string code)
    {
        JobOrders.TryGetValue(jobId, out var jo);
        Acks.Add(new { job_id = jobId, ok, code, order_id = jo.OrderId, printer_id = jo.PrinterId, at = Now() });
        var o = Orders.FirstOrDefault(x => x.order_id == jo.OrderId);
        if (o == null || !o.Jobs.ContainsKey(jobId)) return;
        o.Jobs[jobId] = ok;
        if (o.Jobs.Values.Any(v => v == null)) return;
        int oks = o.Jobs.Values.Count(v => v == true);
        o.print_status = oks == o.Jobs.Count ? "printed" : oks > 0 ? "partial" : "pending";
        o.updated_at = Now();
        Hub.Broadcast("order_updated", new { order_id = o.order_id });
        Hub.Broadcast("print_jobs_changed", null);
    }

    // Printers as listed: the devices printing for them are the connected agents.
    public List<Printer> PrinterRows()
    {
        var labels = Hub.AgentLabels();
        foreach (var p in Printers)
        {
            p.devices = p.protocol == "desktop_agent" ? labels : new List<string>();
            p.shares_hardware_with = Printers.Where(q => q != p && q.address != "" && q.address == p.address).Select(q => q.name).ToList();
        }
        return Printers;
    }

    public object PrinterConfig() => new
    {
        printers = Printers.Where(p => p.enabled).Select(p => new { p.id, p.name, p.address, p.mac, p.paper_columns, p.media_type, p.copies }),
    };

    public void PrintersChanged()
    {
        Hub.Broadcast("printers_changed", null);
        Hub.ToAgents("printer_config", PrinterConfig());
    }

    // ── receipts ──
    public object ReceiptHeader() => new
    {
        company_name = R.name, R.address, R.phone, R.email, R.website, extra_text = "", footer = "Thank you for your visit!", total_style = "normal",
    };

    public object Receipt(Order o) => new
    {
        o.order_number, is_takeaway = o.order_type == "takeaway", header = ReceiptHeader(), o.order_id, destination = Destination(o),
        placed_at_text = LocalText(o.created_at),
        items = o.items.Where(i => i.quantity > i.qty_cancelled).Select(i => new { i.name, quantity = i.quantity - i.qty_cancelled, line_total_cents = (long)Math.Round(i.price) * (i.quantity - i.qty_cancelled) }),
        cancelled = o.items.Where(i => i.qty_cancelled > 0).Select(i => new { i.name, quantity = i.qty_cancelled, line_total_cents = (long)Math.Round(i.price) * i.qty_cancelled }),
        addons = Array.Empty<object>(),
        subtotal_cents = o.total - o.tip, fees_cents = 0L, tip_cents = o.tip, total_cents = o.total,
        net_paid_cents = o.paid_amount - o.refunded, paid = o.payment_status == "paid",
        file_name = $"receipt-{(o.order_number?.ToString(CultureInfo.InvariantCulture) ?? o.order_id[..8])}.pdf", o.currency,
    };

    // ── history checksums (§6.5) ──
    // The standard CRC-32 over the UTF-8 bytes, from System.IO.Hashing.
    public static uint Crc32(string text) => System.IO.Hashing.Crc32.HashToUInt32(Encoding.UTF8.GetBytes(text));

    public static string Day(DateTime utc) => utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string OrderKey(Order o) => o.order_id.ToLowerInvariant().Replace("-", "") + "|" + o.updated_at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    public static string ServedKey(ServedRow r) => r.id.ToLowerInvariant().Replace("-", "");
}
