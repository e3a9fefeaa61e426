// Stand-in for the backend server's HTTP API: the endpoints the program's client code calls
// (shared/server-contract.md §6), one customer endpoint standing in for the ordering app, and
// /_test/ calls a test uses to set what only the outside world could. Not the real server.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using static StubServer.StubState;

namespace StubServer;

public static class Api
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null, PropertyNameCaseInsensitive = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Str(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static bool Has(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out _);
    static long? Long(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    static bool? Bool(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    static IResult Ok(object? o = null) => Results.Json(o ?? new { }, Json);
    static IResult Err(int status, string error, string? code = null) =>
        Results.Json(code == null ? new { error } : (object)new { error, code }, Json, statusCode: status);

    static async Task<JsonElement> Body(HttpContext ctx)
    {
        var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return default;
        try { using var d = JsonDocument.Parse(text); return d.RootElement.Clone(); } catch { return default; }
    }

    static DateTime? ParseDay(string s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    static DateTime? ParseUtc(string s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : null;
    static int Int(string s, int fallback) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;
    static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static string NewToken() => "stub_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    static readonly string[] TakeawayLengths = ["20m", "30m", "45m", "1h", "1h30m", "2h", "2h30m", "3h", "today", "indefinitely", "off"];
    static readonly string[] SoldOutLengths = ["4h", "today", "indefinitely", "off"];
    static readonly string[] StageFields = ["qty_pending", "qty_preparing", "qty_ready", "qty_delivering"];

    // The sort groups, as OrderSearch.GroupCount and LocalDbService.LocalGroup count them.
    static int GroupCount(string sort) => sort switch { "unprinted_first" or "printed_first" => 5, "oldest_first" or "newest_first" => 1, _ => 2 };
    static int Group(string sort, Order o) => sort switch
    {
        "completed_first" => o.Done ? 0 : 1,
        "unpaid_first" => o.payment_status == "paid" ? 1 : 0,
        "paid_first" => o.payment_status == "paid" ? 0 : 1,
        "unprinted_first" => o.PrintRank,
        "printed_first" => 4 - o.PrintRank,
        "oldest_first" or "newest_first" => 0,
        _ => o.Done ? 1 : 0,
    };
    static List<Order> Sorted(string sort, IEnumerable<Order> rows)
    {
        var g = rows.OrderBy(o => Group(sort, o));
        return (sort == "oldest_first"
            ? g.ThenBy(o => o.created_at).ThenBy(o => o.order_id, StringComparer.Ordinal)
            : g.ThenByDescending(o => o.created_at).ThenByDescending(o => o.order_id, StringComparer.Ordinal)).ToList();
    }

    public static void Map(WebApplication app, StubState st)
    {
        // Signed-in paths need an open session's bearer; a closed one says why.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/admin/") || path.StartsWith("/printing/"))
            {
                var auth = ctx.Request.Headers.Authorization.ToString();
                var token = auth.StartsWith("Bearer ") ? auth[7..] : "";
                IResult? refuse = null;
                lock (st.Gate)
                {
                    if (!st.Sessions.TryGetValue(token, out var s)) refuse = Err(401, "Please sign in.");
                    else if (s.ClosedWhy != null) refuse = Err(401, s.ClosedWhy, "session_closed");
                    else { s.LastSeenAt = Now(); ctx.Items["session"] = s; }
                }
                if (refuse != null) { await refuse.ExecuteAsync(ctx); return; }
            }
            await next();
        });

        string Actor(HttpContext ctx) => (ctx.Items["session"] as Session)?.User?.name ?? "Printing";
        Order? Find(string id) => st.Orders.FirstOrDefault(o => Eq(o.order_id, id));
        IResult NoOrder() => Err(404, "Order not found");

        // ── auth ──
        IResult Login(JsonElement b, bool printing)
        {
            Account? a;
            if (Str(b, "email") is { Length: > 0 } email)
                a = st.Accounts.FirstOrDefault(x => x.role == "manager" && Eq(x.email, email.Trim()));
            else
                a = Eq(Str(b, "restaurant_url").Trim().Trim('/'), st.R.url)
                    ? st.Accounts.FirstOrDefault(x => x.username != "" && Eq(x.username, Str(b, "username").Trim())) : null;
            // A staff account with no password of its own signs in with the manager's.
            if (a == null || (a.password != "" ? a.password : st.Manager.password) != Str(b, "password"))
                return Err(401, "Invalid credentials");
            if (printing && a.role != "printing")
                return Results.Json(new { error = "This account cannot sign in for printing.", code = "wrong_role", role = a.role }, Json, statusCode: 403);
            var device = Str(b, "device_id");
            var others = st.Sessions.Values.Where(s => s.User == a && s.ClosedWhy == null && s.DeviceId != device).ToList();
            if (others.Count > 0 && Bool(b, "force") != true)
                return Results.Json(new
                {
                    error = "This account is already signed in on another device.", code = "login_conflict", app_type = Str(b, "app_type"),
                    scope = "account", limit = 1,
                    existing = others.Select(s => new { app_type = s.AppType, device_label = s.DeviceLabel, created_at = s.CreatedAt, last_seen_at = s.LastSeenAt }),
                }, Json, statusCode: 409);
            foreach (var s in st.Sessions.Values.Where(s => s.User == a && s.ClosedWhy == null))
                s.ClosedWhy = s.DeviceId == device ? "You signed in again on this device." : "This account signed in on another device, so this sign-in was closed.";
            var token = NewToken();
            var now = Now();
            st.Sessions[token] = new Session { Token = token, User = a, DeviceId = device, AppType = Str(b, "app_type"), DeviceLabel = Str(b, "device_name"), CreatedAt = now, LastSeenAt = now };
            return Ok(new { user = new { a.id, a.name, a.email, a.role, restaurant_id = st.R.id }, token, restaurant_url = st.R.url });
        }
        app.MapPost("/auth/login/desktop", async (HttpContext ctx) => { var b = await Body(ctx); lock (st.Gate) return Login(b, false); });
        app.MapPost("/auth/login", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            bool printing = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("functions", out var f) && f.ValueKind == JsonValueKind.Array
                && f.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == "printing");
            lock (st.Gate) return Login(b, printing);
        });
        app.MapPost("/auth/logout", (HttpContext ctx) =>
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            lock (st.Gate)
                if (auth.StartsWith("Bearer ") && st.Sessions.TryGetValue(auth[7..], out var s) && s.ClosedWhy == null)
                    s.ClosedWhy = "You signed out.";
            return Ok();
        });
        app.MapPost("/auth/print-agent", async (HttpContext ctx) =>
        {
            var dt = Str(await Body(ctx), "deviceToken");
            lock (st.Gate)
            {
                var ag = st.Agents.FirstOrDefault(x => dt != "" && x.DeviceToken == dt);
                if (ag == null) return Err(401, "This device's pairing was revoked.");
                var token = NewToken();
                st.Sessions[token] = new Session { Token = token, AgentId = ag.Id, DeviceLabel = ag.Label, CreatedAt = Now(), LastSeenAt = Now() };
                return Ok(new { restaurant_id = st.R.id, token });
            }
        });
        app.MapGet("/admin/sessions", (HttpContext ctx) =>
        {
            lock (st.Gate)
            {
                var me = (Session)ctx.Items["session"]!;
                return Ok(new
                {
                    sessions = st.Sessions.Values.Where(s => s.ClosedWhy == null && s.User != null && s.User == me.User)
                        .Select(s => new { app_type = s.AppType, device_label = s.DeviceLabel, created_at = s.CreatedAt, last_seen_at = s.LastSeenAt }),
                });
            }
        });

        // ── restaurant ──
        app.MapGet("/admin/restaurant", () =>
        {
            lock (st.Gate)
            {
                var now = DateTime.UtcNow;
                if (st.Pause is { paused: true, paused_until: { } pu } && pu <= now) st.Pause = new(false, null, false);
                if (st.Busy is { busy: true, busy_until: { } bu } && bu <= now) st.Busy = new(false, 0, null, false);
                return Ok(new
                {
                    id = st.R.id, name = st.R.name, restaurant_url = st.R.url, description = "", address = st.R.address, phone = st.R.phone,
                    image_url = "", payment_provider = "stripe", menu_currency = st.R.currency, timezone = st.R.timezone, pay_on_order = false,
                    payment_warning = false, credits_warning = false, tips = new { enabled = false, options = Array.Empty<int>(), custom_enabled = false },
                    takeaway_pause = st.Pause, takeaway_busy = st.Busy, pickup_times = new { later_times = false }, email_verified = true,
                    opening = new { open_now = true, opens_in_days = 0, opens_label = "", timezone = st.R.timezone },
                });
            }
        });
        app.MapPut("/admin/takeaway-pause", async (HttpContext ctx) =>
        {
            var len = Str(await Body(ctx), "length");
            if (!TakeawayLengths.Contains(len)) return Err(400, "Unknown length");
            lock (st.Gate)
            {
                var (until, rest) = st.Until(len);
                st.Pause = len == "off" ? new(false, null, false) : new(true, until, rest);
                st.Hub.Broadcast("takeaway_pause_changed", st.Pause);
                // Pausing or resuming ends busy, as the program expects (TakeawayRushDialog).
                if (st.Busy.busy) { st.Busy = new(false, 0, null, false); st.Hub.Broadcast("takeaway_busy_changed", st.Busy); }
                return Ok(st.Pause);
            }
        });
        app.MapPut("/admin/takeaway-busy", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var len = Str(b, "length");
            var minutes = (int)(Long(b, "minutes") ?? 0);
            if (!TakeawayLengths.Contains(len)) return Err(400, "Unknown length");
            if (len != "off" && minutes <= 0) return Err(400, "Minutes must be positive");
            lock (st.Gate)
            {
                var (until, rest) = st.Until(len);
                st.Busy = len == "off" ? new(false, 0, null, false) : new(true, minutes, until, rest);
                st.Hub.Broadcast("takeaway_busy_changed", st.Busy);
                // Setting busy ends a pause, as the program expects (TakeawayRushDialog).
                if (st.Pause.paused) { st.Pause = new(false, null, false); st.Hub.Broadcast("takeaway_pause_changed", st.Pause); }
                return Ok(st.Busy);
            }
        });
        app.MapGet("/admin/takeaway/qr", () => Results.Bytes(Documents.Qr($"{st.BaseUrl}/store/{st.R.url}"), "image/png"));
        app.MapGet("/store/{**rest}", (string rest) => Results.Text($"Stand-in customer page: /store/{rest}\nOrders are placed with POST /customer/orders.\n"));
        app.MapPost("/admin/desktop/version-report", () => Ok());

        // ── statistics ──
        app.MapGet("/admin/orders/stats", () =>
        {
            lock (st.Gate)
            {
                var today = st.TodaysOrders().ToList();
                return Ok(new
                {
                    pending = today.Count(o => o.status == "pending"), preparing = today.Count(o => o.status == "preparing"),
                    ready = today.Count(o => o.status == "ready"), today = today.Count,
                    revenue = today.Where(o => o.payment_status == "paid").Sum(o => o.paid_amount - o.refunded),
                });
            }
        });
        app.MapGet("/admin/dashboard-stats", () =>
        {
            lock (st.Gate)
            {
                var today = st.TodaysOrders().Where(o => o.status != "cancelled").ToList();
                var items = today.SelectMany(o => o.items).ToList();
                var unpaid = today.Where(o => o.payment_status != "paid").ToList();
                return Ok(new
                {
                    item_waiting = items.Sum(i => i.qty_pending), item_cooking = items.Sum(i => i.qty_preparing), item_ready = items.Sum(i => i.qty_ready),
                    item_delivering = items.Sum(i => i.qty_delivering),
                    item_served = items.Sum(i => i.quantity - i.qty_cancelled - i.qty_pending - i.qty_preparing - i.qty_ready - i.qty_delivering),
                    order_in_progress = today.Count(o => o.Open), order_complete = today.Count(o => o.Done),
                    order_unpaid = unpaid.Count, order_paid = today.Count - unpaid.Count,
                    revenue_pending = unpaid.Sum(o => o.total), revenue_paid = today.Where(o => o.payment_status == "paid").Sum(o => o.paid_amount - o.refunded),
                });
            }
        });
        // Rows per UTC day, every day of the range.
        app.MapGet("/admin/order-daily-stats", (string? from, string? to) =>
        {
            var today = DateTime.UtcNow.Date;
            var f = ParseDay(from ?? "") ?? today.AddDays(-6);
            var t = ParseDay(to ?? "") ?? today;
            if (t < f || (t - f).TotalDays > 400) return Err(400, "Bad range");
            lock (st.Gate)
            {
                var days = new List<object>();
                for (var d = f; d <= t; d = d.AddDays(1))
                {
                    var rows = st.Orders.Where(o => o.created_at.Date == d).ToList();
                    var kept = rows.Where(o => o.status != "cancelled").ToList();
                    days.Add(new
                    {
                        day = Day(d), currency = st.R.currency, orders = (long)kept.Count, orders_cancelled = (long)(rows.Count - kept.Count),
                        revenue_cents = kept.Sum(o => o.total), tips_cents = kept.Sum(o => o.tip),
                        dishes = kept.SelectMany(o => o.items).Sum(i => (long)(i.quantity - i.qty_cancelled)), live = d >= today,
                    });
                }
                return Ok(new { from = Day(f), to = Day(t), live_from = Day(today), days });
            }
        });

        // ── orders ──
        app.MapGet("/admin/orders", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            lock (st.Gate)
            {
                if (q.ContainsKey("ids"))
                {
                    var ids = q["ids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    return Ok(st.Orders.Where(o => ids.Contains(o.order_id)).ToList());
                }
                if (q.ContainsKey("since"))
                {
                    // Rows after the cursor (updated_at, order_id), in that order.
                    if (ParseUtc(q["since"].ToString()) is not { } since) return Err(400, "Bad since");
                    var after = q["after"].ToString();
                    var limit = Math.Clamp(Int(q["limit"].ToString(), 500), 1, 500);
                    return Ok(st.Orders
                        .Where(o => after == "" ? o.updated_at >= since
                            : o.updated_at > since || (o.updated_at == since && string.CompareOrdinal(o.order_id, after) > 0))
                        .OrderBy(o => o.updated_at).ThenBy(o => o.order_id, StringComparer.Ordinal).Take(limit).ToList());
                }
                return Ok(st.TodaysOrders().OrderByDescending(o => o.created_at).ThenByDescending(o => o.order_id, StringComparer.Ordinal).ToList());
            }
        });
        app.MapGet("/admin/orders/search", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            var sort = q["sort"].ToString();
            int limit = Math.Clamp(Int(q["limit"].ToString(), 50), 0, 500), offset = Math.Max(0, Int(q["offset"].ToString(), 0));
            lock (st.Gate)
            {
                // from/to/day are the restaurant's days.
                var from = ParseDay(q["from"].ToString()) is { } f ? st.DayStartUtc(f) : DateTime.MinValue;
                var to = ParseDay(q["to"].ToString()) is { } t ? st.DayStartUtc(t.AddDays(1)) : DateTime.MaxValue;
                var sorted = Sorted(sort, st.Orders.Where(o => o.created_at >= from && o.created_at < to));
                var groups = new int[GroupCount(sort)];
                foreach (var o in sorted) groups[Group(sort, o)]++;
                object? target = null;
                if (ParseDay(q["day"].ToString()) is { } day)
                {
                    var ds = st.DayStartUtc(day);
                    var de = st.DayStartUtc(day.AddDays(1));
                    var hit = sorted.FirstOrDefault(o => o.created_at >= ds && o.created_at < de);
                    var onDay = hit != null;
                    if (hit == null)
                    {
                        // The nearer neighbour by time; a tie goes to the earlier one.
                        var last = sorted.Where(o => o.created_at < ds).OrderByDescending(o => o.created_at).ThenByDescending(o => o.order_id, StringComparer.Ordinal).FirstOrDefault();
                        var next = sorted.Where(o => o.created_at >= de).OrderBy(o => o.created_at).ThenBy(o => o.order_id, StringComparer.Ordinal).FirstOrDefault();
                        hit = last != null && next != null ? (ds - last.created_at <= next.created_at - de ? last : next) : last ?? next;
                    }
                    if (hit != null)
                        target = new { hit.order_id, position = sorted.IndexOf(hit), group = Group(sort, hit), hit.created_at, on_day = onDay };
                }
                return Ok(new { orders = sorted.Skip(offset).Take(limit).ToList(), total = sorted.Count, offset, groups, target });
            }
        });
        // The history checksums of §6.5, per UTC day of the last 90 days.
        app.MapGet("/admin/orders/day-summary", () =>
        {
            var from = DateTime.UtcNow.Date.AddDays(-89);
            lock (st.Gate)
                return Ok(new
                {
                    from = Day(from), to = Day(DateTime.UtcNow.Date),
                    days = st.Orders.Where(o => o.created_at >= from).GroupBy(o => Day(o.created_at)).OrderBy(g => g.Key)
                        .Select(g => new { day = g.Key, orders = (long)g.Count(), checksum = g.Aggregate(0u, (c, o) => c ^ Crc32(OrderKey(o))) }).ToList(),
                });
        });
        app.MapGet("/admin/orders/manifest", (string day) =>
        {
            lock (st.Gate)
                return Ok(new
                {
                    day,
                    orders = st.Orders.Where(o => Day(o.created_at) == day).Select(o => new { o.order_id, o.created_at, o.status, o.updated_at, o.total }).ToList(),
                });
        });
        app.MapGet("/admin/orders/complete-all", () =>
        {
            var now = Now();
            lock (st.Gate)
                return Ok(new
                {
                    count = st.Orders.Count(o => o.Open && o.created_at <= now && !(o.pickup_at > now)),
                    later = st.Orders.Count(o => o.Open && o.pickup_at > now),
                    as_of = now.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                });
        });
        app.MapPost("/admin/orders/complete-all", async (HttpContext ctx) =>
        {
            if (ParseUtc(Str(await Body(ctx), "as_of")) is not { } asOf) return Err(400, "as_of is required");
            var actor = Actor(ctx);
            lock (st.Gate)
            {
                var now = Now();
                var done = st.Orders.Where(o => o.Open && o.created_at <= asOf && !(o.pickup_at > now)).ToList();
                foreach (var o in done) CompleteAll(o, actor);
                if (done.Count > 0) st.Hub.Broadcast("order_updated", new { order_ids = done.Select(o => o.order_id) });
                return Ok(new { completed = done.Count, later = st.Orders.Count(o => o.Open && o.pickup_at > now) });
            }
        });
        void CompleteAll(Order o, string actor)
        {
            foreach (var it in o.items)
                foreach (var f in StageFields)
                    while (Get(it, f) > 0) st.TakeUnit(o, it, f, true, actor);
            st.Recompute(o);
        }
        app.MapGet("/admin/orders/{id}", (string id) => { lock (st.Gate) return Find(id) is { } o ? Ok(o) : NoOrder(); });

        // An order action under the lock; a null from the action is success, which moves
        // updated_at and pushes the event.
        IResult Act(string id, Func<Order, IResult?> action, string evt = "order_updated")
        {
            lock (st.Gate)
            {
                if (Find(id) is not { } o) return NoOrder();
                if (action(o) is { } refused) return refused;
                o.updated_at = Now();
                st.Hub.Broadcast(evt, new { order_id = o.order_id });
                return Ok();
            }
        }
        app.MapPost("/admin/orders/{id}/force-print", (string id) => Act(id, o => { st.Dispatch(o, false); return null; }));
        app.MapPost("/admin/orders/{id}/reprint", (string id) => Act(id, o => { st.Dispatch(o, true); return null; }));
        app.MapPost("/admin/orders/{id}/dont-print", (string id) => Act(id, o => { o.Jobs.Clear(); o.print_status = "skipped"; return null; }));
        // Marked paid at the till: nothing the app can refund.
        app.MapPut("/admin/orders/{id}/pay", (string id) => Act(id, o =>
        {
            if (o.payment_status == "paid") return Err(400, "This order is already paid.");
            o.payment_status = "paid"; o.marked_paid = true; o.paid_at = Now(); o.paid_amount = o.total;
            o.refund_method = null; o.refund_blocked = "till";
            st.Recompute(o);
            return null;
        }));
        app.MapPost("/admin/orders/{id}/refund", async (HttpContext ctx, string id) =>
        {
            var amount = Long(await Body(ctx), "amount") ?? 0;
            IResult? result = null;
            var r = Act(id, o =>
            {
                if (amount <= 0) return Err(400, "The refund amount must be above zero.");
                if (string.IsNullOrEmpty(o.refund_method)) return Err(400, "This order cannot be refunded from the app.");
                if (amount > o.refundable) return Err(400, $"At most {o.refundable} cents can be refunded.");
                o.refunded += amount;
                o.refunds.Add(new Refund { amount = amount, created_at = Now() });
                st.Recompute(o);
                result = Ok(new { amount, status = "succeeded" });
                return null;
            });
            return result ?? r;
        });
        IResult Dish(HttpContext ctx, string id, string itemId, string stage, bool serve) => Act(id, o =>
        {
            if (o.items.FirstOrDefault(i => Eq(i.id, itemId)) is not { } it) return Err(404, "Dish not found");
            var f = Stage(stage);
            if (f == "") return Err(400, "Unknown stage");
            if (Get(it, f) <= 0) return Err(400, "No dish is at that stage.");
            st.TakeUnit(o, it, f, serve, Actor(ctx));
            st.Recompute(o);
            return null;
        }, "order_item_updated");
        app.MapPost("/admin/orders/{id}/items/{itemId}/cancel", async (HttpContext ctx, string id, string itemId) =>
            Dish(ctx, id, itemId, Str(await Body(ctx), "stage"), false));
        app.MapPost("/admin/orders/{id}/items/{itemId}/complete", async (HttpContext ctx, string id, string itemId) =>
            Dish(ctx, id, itemId, Str(await Body(ctx), "stage"), true));
        app.MapPost("/admin/orders/{id}/complete", (HttpContext ctx, string id) => Act(id, o =>
        {
            if (!o.Open) return Err(400, "This order is already finished.");
            CompleteAll(o, Actor(ctx));
            return null;
        }));

        // ── receipts ──
        string ReceiptUrl(Order o) => $"{st.BaseUrl}/receipt/{Uri.EscapeDataString(st.R.url)}/{o.order_id}";
        app.MapGet("/admin/orders/{id}/receipt", (string id) =>
        {
            lock (st.Gate)
                return Find(id) is { } o
                    ? Ok(new { receipt = st.Receipt(o), receipt_url = ReceiptUrl(o), restaurant_url = st.R.url, o.order_id, link_expires_at = o.created_at.AddDays(90) })
                    : NoOrder();
        });
        byte[]? OrderPdf(string id)
        {
            lock (st.Gate)
                return Find(id) is { } o ? Documents.Pdf(Documents.ReceiptLines(JsonSerializer.SerializeToElement(st.Receipt(o), Json))) : null;
        }
        app.MapGet("/admin/orders/{id}/receipt/pdf", (string id) => OrderPdf(id) is { } pdf ? Results.Bytes(pdf, "application/pdf") : NoOrder());
        app.MapPost("/admin/receipt/pdf", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            return b.ValueKind == JsonValueKind.Object ? Results.Bytes(Documents.Pdf(Documents.ReceiptLines(b)), "application/pdf") : Err(400, "A receipt is required");
        });
        app.MapGet("/receipt/{slug}/{id}/qr", (string slug, string id) =>
        {
            lock (st.Gate)
                return Find(id) is { } o && Eq(slug, st.R.url) ? Results.Bytes(Documents.Qr(ReceiptUrl(o)), "image/png") : NoOrder();
        });
        app.MapGet("/receipt/{slug}/{id}", (string slug, string id) =>
        {
            var pdfLines = (string id2) => { lock (st.Gate) return Find(id2) is { } o ? Documents.ReceiptLines(JsonSerializer.SerializeToElement(st.Receipt(o), Json)) : null; };
            return Eq(slug, st.R.url) && pdfLines(id) is { } lines ? Results.Text(string.Join("\n", lines) + "\n") : NoOrder();
        });
        app.MapGet("/admin/receipt-format", () => Ok(new { saved = false, format = st.ReceiptHeader(), defaults = st.ReceiptHeader() }));

        // ── served history ──
        app.MapGet("/admin/served-history", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            lock (st.Gate)
            {
                if (q.ContainsKey("ids"))
                {
                    var ids = q["ids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    return Ok(st.Served.Where(r => ids.Contains(r.id)).ToList());
                }
                var since = ParseUtc(q["since"].ToString()) ?? DateTime.MinValue;
                var limit = Math.Clamp(Int(q["limit"].ToString(), 1000), 1, 1000);
                return Ok(st.Served.Where(r => r.served_at >= since).OrderBy(r => r.served_at).ThenBy(r => r.id, StringComparer.Ordinal).Take(limit).ToList());
            }
        });
        app.MapGet("/admin/served-history/day-summary", () =>
        {
            var from = DateTime.UtcNow.Date.AddDays(-89);
            lock (st.Gate)
                return Ok(new
                {
                    from = Day(from), to = Day(DateTime.UtcNow.Date),
                    days = st.Served.Where(r => r.served_at >= from).GroupBy(r => Day(r.served_at)).OrderBy(g => g.Key)
                        .Select(g => new { day = g.Key, served = (long)g.Count(), checksum = g.Aggregate(0u, (c, r) => c ^ Crc32(ServedKey(r))) }).ToList(),
                });
        });
        app.MapGet("/admin/served-history/manifest", (string day) =>
        {
            lock (st.Gate)
                return Ok(new { day, rows = st.Served.Where(r => Day(r.served_at) == day).Select(r => new { r.id, r.served_at }).ToList() });
        });
        // Due unless a repair was reported done in the last 12 hours.
        app.MapGet("/admin/download-all", (HttpContext ctx) =>
        {
            lock (st.Gate)
            {
                if (st.RepairDoneAt is { } done && Now() < done.AddHours(12))
                {
                    ctx.Response.Headers.RetryAfter = ((int)(done.AddHours(12) - Now()).TotalSeconds).ToString(CultureInfo.InvariantCulture);
                    return Err(429, "Not due yet");
                }
                return Ok();
            }
        });
        app.MapPost("/admin/download-all", () => { lock (st.Gate) st.RepairDoneAt = Now(); return Ok(); });

        // ── menu ──
        app.MapGet("/admin/categories", () => { lock (st.Gate) return Ok(st.Categories.OrderBy(c => c.sort_order).ToList()); });
        app.MapPost("/admin/categories", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            if (Str(b, "name").Trim() == "") return Err(400, "Name is required.");
            lock (st.Gate)
            {
                var c = new Category { id = NewId(), name = Str(b, "name").Trim(), sort_order = (int)(Long(b, "sort_order") ?? st.Categories.Count + 1) };
                st.Categories.Add(c);
                return Ok(c);
            }
        });
        app.MapPut("/admin/categories/{id}", async (HttpContext ctx, string id) =>
        {
            var b = await Body(ctx);
            lock (st.Gate)
            {
                if (st.Categories.FirstOrDefault(c => c.id == id) is not { } c) return Err(404, "Category not found");
                if (Has(b, "name")) c.name = Str(b, "name").Trim();
                if (Long(b, "sort_order") is { } so) c.sort_order = (int)so;
                return Ok(c);
            }
        });
        app.MapDelete("/admin/categories/{id}", (string id) =>
        {
            lock (st.Gate)
            {
                if (st.Categories.RemoveAll(c => c.id == id) == 0) return Err(404, "Category not found");
                foreach (var i in st.Items.Where(i => i.category_id == id)) { i.category_id = null; i.updated_at = Now(); }
                return Ok();
            }
        });
        void PatchItem(MenuItem i, JsonElement b)
        {
            if (Has(b, "name")) i.name = Str(b, "name").Trim();
            if (Has(b, "description")) i.description = Str(b, "description");
            if (Long(b, "price") is { } p) i.price = (uint)Math.Max(0, p);
            if (Has(b, "category_id")) i.category_id = Str(b, "category_id") is { Length: > 0 } c ? c : null;
            if (Bool(b, "available") is { } a) i.available = a;
            if (Long(b, "sort_order") is { } so) i.sort_order = (int)so;
            i.updated_at = Now();
        }
        app.MapGet("/admin/menu-items", () => { lock (st.Gate) return Ok(st.Items.OrderBy(i => i.sort_order).ToList()); });
        app.MapPost("/admin/menu-items", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            if (Str(b, "name").Trim() == "") return Err(400, "Name is required.");
            lock (st.Gate)
            {
                var i = new MenuItem { id = NewId(), restaurant_id = st.R.id, created_at = Now() };
                PatchItem(i, b);
                st.Items.Add(i);
                return Ok(i);
            }
        });
        app.MapPut("/admin/menu-items/{id}", async (HttpContext ctx, string id) =>
        {
            var b = await Body(ctx);
            lock (st.Gate)
            {
                if (st.Items.FirstOrDefault(i => i.id == id) is not { } i) return Err(404, "Item not found");
                PatchItem(i, b);
                return Ok(i);
            }
        });
        app.MapDelete("/admin/menu-items/{id}", (string id) => { lock (st.Gate) return st.Items.RemoveAll(i => i.id == id) > 0 ? Ok() : Err(404, "Item not found"); });
        void SoldOut(MenuItem i, string len)
        {
            var (until, rest) = st.Until(len);
            i.sold_out = len != "off";
            i.sold_out_until = i.sold_out ? until : null;
            i.sold_out_rest_of_day = i.sold_out && rest;
            i.updated_at = Now();
        }
        app.MapPut("/admin/menu-items/sold-out", async (HttpContext ctx) =>
        {
            var len = Str(await Body(ctx), "length");
            if (!SoldOutLengths.Contains(len)) return Err(400, "Unknown length");
            lock (st.Gate)
            {
                foreach (var i in st.Items) SoldOut(i, len);
                var items = st.Items.Select(i => i.SoldOutChange()).ToList();
                st.Hub.Broadcast("menu_sold_out_changed", new { items });
                return Ok(new { items });
            }
        });
        app.MapPut("/admin/menu-items/{id}/sold-out", async (HttpContext ctx, string id) =>
        {
            var len = Str(await Body(ctx), "length");
            if (!SoldOutLengths.Contains(len)) return Err(400, "Unknown length");
            lock (st.Gate)
            {
                if (st.Items.FirstOrDefault(i => i.id == id) is not { } i) return Err(404, "Item not found");
                SoldOut(i, len);
                st.Hub.Broadcast("menu_sold_out_changed", new { items = new[] { i.SoldOutChange() } });
                return Ok(i.SoldOutChange());
            }
        });
        app.MapPost("/admin/menu-items/{id}/image", async (HttpContext ctx, string id) =>
        {
            if (!ctx.Request.HasFormContentType) return Err(400, "Send the image as multipart/form-data.");
            var file = (await ctx.Request.ReadFormAsync()).Files.GetFile("image");
            if (file == null || file.Length == 0) return Err(400, "No image part.");
            var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            lock (st.Gate)
            {
                if (st.Items.FirstOrDefault(i => i.id == id) is not { } i) return Err(404, "Item not found");
                i.Image = bytes.ToArray();
                i.ImageType = file.ContentType is { Length: > 0 } t ? t : "application/octet-stream";
                i.ImageAt = i.updated_at = Now();
                // A path: the client puts its own BaseUrl in front.
                i.image_url = $"/media/menu-items/{Uri.EscapeDataString(id)}?v={i.ImageAt.Ticks / TimeSpan.TicksPerSecond}";
                return Ok(new { i.image_url });
            }
        });
        // Last-Modified is sent, and If-Modified-Since answered with 304.
        app.MapGet("/media/menu-items/{id}", (string id) =>
        {
            lock (st.Gate)
                return st.Items.FirstOrDefault(i => i.id == id) is { Image: { } img } i
                    ? Results.File(img, i.ImageType, lastModified: new DateTimeOffset(i.ImageAt))
                    : Results.NotFound();
        });

        // ── tables ──
        void PatchTable(Table t, JsonElement b)
        {
            if (Has(b, "name")) t.name = Str(b, "name").Trim();
            if (Long(b, "capacity") is { } c) t.capacity = (int)c;
            if (Str(b, "kind") is "table" or "counter") t.kind = Str(b, "kind");
        }
        app.MapGet("/admin/tables", () => { lock (st.Gate) return Ok(st.Tables.ToList()); });
        app.MapPost("/admin/tables", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            if (Str(b, "name").Trim() == "") return Err(400, "Name is required.");
            lock (st.Gate)
            {
                var t = new Table { id = NewId() };
                PatchTable(t, b);
                st.Tables.Add(t);
                return Ok(t);
            }
        });
        app.MapPut("/admin/tables/{id}", async (HttpContext ctx, string id) =>
        {
            var b = await Body(ctx);
            lock (st.Gate)
            {
                if (st.Tables.FirstOrDefault(t => t.id == id) is not { } t) return Err(404, "Table not found");
                PatchTable(t, b);
                return Ok(t);
            }
        });
        app.MapDelete("/admin/tables/{id}", (string id) => { lock (st.Gate) return st.Tables.RemoveAll(t => t.id == id) > 0 ? Ok() : Err(404, "Table not found"); });
        // The link a table's QR holds: its menu on the store site (PublicUrls.TableMenu).
        app.MapGet("/admin/tables/{id}/qr", (string id) =>
        {
            lock (st.Gate)
                return st.Tables.Any(t => t.id == id)
                    ? Results.Bytes(Documents.Qr($"{st.BaseUrl}/store/{st.R.url}/menu/{id}"), "image/png")
                    : Err(404, "Table not found");
        });

        // ── billing stand-in: answers unpaid; only a test's own call changes the status ──
        app.MapGet("/admin/service", () =>
        {
            lock (st.Gate)
            {
                var active = st.ServiceStatus is not ("none" or "inactive");
                var plan = st.Bill.plans.FirstOrDefault();
                long due = st.Bill.invoices.Where(i => Bool(i, "is_paid") != true).Sum(i => Long(i, "due_amount") ?? 0);
                return Ok(new
                {
                    status = st.ServiceStatus, plan_id = active ? Long(plan, "plan_id") ?? 0 : 0, next_plan_id = 0,
                    plan_name = active ? Str(plan, "plan_name") : null, is_service_active = active, is_subscribed = false,
                    trial_ends_at = (string?)null, current_subscription_end_at = (string?)null, trial_status = "not_start",
                    has_unpaid_invoice = due > 0, unpaid_due_cents = due, plans = st.Bill.plans,
                });
            }
        });
        app.MapPost("/admin/service/pay-invoices", () => Ok(new { is_subscribed = false, checkout_url = $"{st.BaseUrl}/checkout/pay-invoices" }));
        app.MapGet("/checkout/{**rest}", () => Results.Content(
            "<!doctype html><html><body><h1>Checkout (stand-in)</h1><p>This payment page is a stand-in: it never completes and nothing is charged.</p></body></html>",
            "text/html"));
        app.MapGet("/admin/credits", () => { lock (st.Gate) return Ok(new { st.Bill.credits_balance, history = st.Bill.credits_history }); });
        app.MapGet("/admin/invoices", (int? page) =>
        {
            const int per = 10;
            var p = Math.Max(1, page ?? 1);
            lock (st.Gate)
                return Ok(new
                {
                    invoices = st.Bill.invoices.Skip((p - 1) * per).Take(per).ToList(), total = st.Bill.invoices.Count, page = p,
                    total_pages = Math.Max(1, (st.Bill.invoices.Count + per - 1) / per),
                });
        });

        // ── staff ──
        object StaffRow(Account a) => new
        {
            a.id, a.name, a.username, a.email, a.role, can_print = a.role is "manager" or "printing",
            password_set = a.role != "manager" && a.password != "", removal_pending = false, a.created_at,
        };
        app.MapGet("/admin/staff", () => { lock (st.Gate) return Ok(st.Accounts.Select(StaffRow).ToList()); });
        foreach (var (path, role) in new[] { ("/admin/chefs", "chef"), ("/admin/staff", "staff"), ("/admin/cashiers", "cashier") })
            app.MapPost(path, async (HttpContext ctx) =>
            {
                var b = await Body(ctx);
                var name = Str(b, "name").Trim();
                var user = Str(b, "username").Trim();
                if (name == "" || user == "") return Err(400, "Name and username are required.");
                lock (st.Gate)
                {
                    if (st.Accounts.Any(a => Eq(a.username, user))) return Err(409, "That username is already taken.");
                    var a = new Account { id = NewId(), name = name, username = user, role = role, password = Str(b, "password"), created_at = Now() };
                    st.Accounts.Add(a);
                    return Ok(StaffRow(a));
                }
            });
        app.MapDelete("/admin/staff/{id}", (string id) =>
        {
            lock (st.Gate)
            {
                if (st.Accounts.FirstOrDefault(a => a.id == id) is not { } a) return Err(404, "Staff member not found");
                if (a.role is "manager" or "printing") return Err(400, "This account cannot be removed.");
                st.Accounts.Remove(a);
                foreach (var s in st.Sessions.Values.Where(s => s.User == a && s.ClosedWhy == null)) s.ClosedWhy = "This account was removed.";
                return Ok();
            }
        });
        app.MapPut("/admin/staff/{id}/password", async (HttpContext ctx, string id) =>
        {
            var pw = Str(await Body(ctx), "password");
            if (pw == "") return Err(400, "A password is required.");
            lock (st.Gate)
            {
                if (st.Accounts.FirstOrDefault(a => a.id == id) is not { } a) return Err(404, "Staff member not found");
                a.password = pw;
                return Ok();
            }
        });
        app.MapGet("/admin/staff/{id}/password", (string id) =>
        {
            lock (st.Gate)
                return st.Accounts.FirstOrDefault(a => a.id == id) is { } a
                    ? Ok(new { kept = a.password != "", same_as_manager = a.password == "" || a.password == st.Manager.password, a.password })
                    : Err(404, "Staff member not found");
        });
        app.MapGet("/admin/staff-capacity", () => { lock (st.Gate) return Ok(new { used = st.Accounts.Count(a => a.role is not ("manager" or "printing")), capacity = 20 }); });

        // ── printing ──
        void PatchPrinter(Printer p, JsonElement b)
        {
            if (Has(b, "name")) p.name = Str(b, "name").Trim();
            if (Bool(b, "enabled") is { } en) p.enabled = en;
            if (Has(b, "protocol")) p.protocol = Str(b, "protocol");
            if (Has(b, "address")) p.address = Str(b, "address").Trim();
            if (Has(b, "mac")) p.mac = Str(b, "mac");
            if (Long(b, "paper_columns") is { } pc) p.paper_columns = (int)pc;
            if (Has(b, "media_type")) p.media_type = Str(b, "media_type");
            if (Long(b, "copies") is { } c) p.copies = (int)Math.Clamp(c, 1, 10);
            // A printer address on this machine gets its stand-in listener.
            if (p.address != "") st.Farm?.Start(p.address);
        }
        app.MapGet("/printing/printers", () => { lock (st.Gate) return Ok(st.PrinterRows()); });
        app.MapGet("/printing/printer-capabilities", () => Ok(new { protocols = new[] { new { protocol = "desktop_agent" } } }));
        app.MapPost("/printing/printers", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            if (Str(b, "name").Trim() == "") return Err(400, "Name is required.");
            lock (st.Gate)
            {
                var p = new Printer { id = NewId() };
                PatchPrinter(p, b);
                st.Printers.Add(p);
                st.PrintersChanged();
                return Ok(new { printer = st.PrinterRows().First(x => x == p) });
            }
        });
        app.MapPut("/printing/printers/{id}", async (HttpContext ctx, string id) =>
        {
            var b = await Body(ctx);
            lock (st.Gate)
            {
                if (st.Printers.FirstOrDefault(p => p.id == id) is not { } p) return Err(404, "Printer not found");
                PatchPrinter(p, b);
                st.PrintersChanged();
                return Ok();
            }
        });
        app.MapDelete("/printing/printers/{id}", (string id) =>
        {
            lock (st.Gate)
            {
                if (st.Printers.RemoveAll(p => p.id == id) == 0) return Err(404, "Printer not found");
                st.PrintersChanged();
                return Ok();
            }
        });
        object Settings() => new
        {
            catch_up_enabled = st.CatchUp, pickup_window_orders = st.PickupWindowOrders, pickup_window_minutes = st.PickupWindowMinutes,
            min_pickup_window_orders = 0, min_pickup_window_minutes = 5, max_pickup_window_minutes = 1440, max_pickup_window_orders = 100, max_copies = 10,
        };
        app.MapGet("/printing/print-settings", () => { lock (st.Gate) return Ok(Settings()); });
        app.MapPut("/printing/print-settings", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var minutes = Long(b, "pickupWindowMinutes");
            var orders = Long(b, "pickupWindowOrders");
            if (minutes is < 5 or > 1440) return Err(400, "The pickup window must be 5 to 1440 minutes.");
            if (orders is < 0 or > 100) return Err(400, "The pickup window must be 0 to 100 orders.");
            lock (st.Gate)
            {
                if (minutes is { } m) st.PickupWindowMinutes = (int)m;
                if (orders is { } o) st.PickupWindowOrders = (int)o;
                if (Bool(b, "catchUpEnabled") is { } c) st.CatchUp = c;
                return Ok(Settings());
            }
        });
        app.MapPost("/printing/print-agents", async (HttpContext ctx) =>
        {
            var name = Str(await Body(ctx), "name");
            lock (st.Gate)
            {
                var ag = new Agent { Id = NewId(), Label = name, DeviceToken = NewToken() };
                st.Agents.Add(ag);
                return Ok(new { id = ag.Id, device_label = ag.Label, token = ag.DeviceToken });
            }
        });
        app.MapPut("/printing/print-agents/{id}/session", (string id) =>
        {
            lock (st.Gate) return st.Agents.Any(a => a.Id == id) ? Ok() : Err(404, "device not found");
        });
        app.MapDelete("/printing/print-agents/{id}", (string id) =>
        {
            lock (st.Gate)
            {
                if (st.Agents.RemoveAll(a => a.Id == id) == 0) return Err(404, "device not found");
                foreach (var s in st.Sessions.Values.Where(s => s.AgentId == id && s.ClosedWhy == null)) s.ClosedWhy = "This device was removed.";
                return Ok();
            }
        });

        // ── the customers' ordering app, standing in: places one order ──
        app.MapPost("/customer/orders", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            if (b.ValueKind != JsonValueKind.Object || !b.TryGetProperty("items", out var lines) || lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() == 0)
                return Err(400, "An order needs items.");
            lock (st.Gate)
            {
                var now = Now();
                Table? table = null;
                if (Str(b, "table_id") is { Length: > 0 } tid && (table = st.Tables.FirstOrDefault(t => t.id == tid)) == null) return Err(404, "Table not found");
                var type = Str(b, "order_type") is { Length: > 0 } ot ? ot : table == null ? "takeaway" : table.kind == "counter" ? "counter" : "table";
                if (type is not ("table" or "counter" or "takeaway")) return Err(400, "Unknown order_type");
                if (type != "takeaway" && table == null) return Err(400, "A table order needs table_id.");
                if (type == "takeaway" && st.Pause.paused) return Err(409, "Take-away is paused.");
                var o = new Order
                {
                    order_id = NewId(), restaurant_id = st.R.id, table_id = table?.id, table_name = table?.name ?? "", order_type = type,
                    customer_name = Str(b, "customer_name") is { Length: > 0 } cn ? cn : null, order_number = st.NextOrderNumber,
                    notes = Str(b, "notes"), currency = st.R.currency, tip = Math.Max(0, Long(b, "tip") ?? 0),
                    created_at = ParseUtc(Str(b, "created_at")) is { } at ? at.AddTicks(-(at.Ticks % TimeSpan.TicksPerSecond)) : now,
                };
                foreach (var line in lines.EnumerateArray())
                {
                    var m = st.Items.FirstOrDefault(i => i.id == Str(line, "menu_item_id"));
                    if (m == null) return Err(404, $"Menu item {Str(line, "menu_item_id")} not found");
                    if (!m.available || (m.sold_out && (m.sold_out_until == null || m.sold_out_until > now))) return Err(409, $"{m.name} is sold out.");
                    var qty = (int)(Long(line, "quantity") ?? 1);
                    if (qty < 1) return Err(400, "Quantity must be at least 1.");
                    o.items.Add(new OrderItem { id = NewId(), order_id = o.order_id, name = m.name, price = m.price, quantity = qty, qty_pending = qty, notes = Str(line, "notes") });
                }
                st.NextOrderNumber++;
                st.Recompute(o);
                // Paid online by card: the app can refund it.
                if (Bool(b, "paid") == true)
                {
                    o.payment_status = "paid"; o.paid_amount = o.total; o.paid_at = o.created_at; o.refund_method = "card";
                    st.Recompute(o);
                }
                o.updated_at = now;
                st.Orders.Add(o);
                st.Dispatch(o, false);
                st.Hub.Broadcast("new_order", new { order_id = o.order_id });
                return Results.Json(o, Json, statusCode: 201);
            }
        });

        // ── test-only calls ──
        app.MapPost("/_test/service", async (HttpContext ctx) =>
        {
            var status = Str(await Body(ctx), "status");
            lock (st.Gate) st.ServiceStatus = status == "" ? "none" : status;
            return Ok();
        });
        app.MapPost("/_test/service-stopped", async (HttpContext ctx) =>
        {
            var reason = Str(await Body(ctx), "reason");
            st.Hub.CloseAll(4001, reason == "" ? "This restaurant's service has stopped." : reason);
            return Ok();
        });
        app.MapGet("/_test/print-acks", () => { lock (st.Gate) return Ok(st.Acks.ToList()); });
        app.MapGet("/_test/agent-messages", () => { lock (st.Gate) return Ok(st.AgentMessages.ToList()); });
        // The kitchen's part, standing in: one unit moves to the next stage (waiting → cooking →
        // ready-to-serve → delivering), with the seeded chef cooking and a staff member delivering.
        app.MapPost("/_test/orders/{id}/items/{itemId}/advance", async (HttpContext ctx, string id, string itemId) =>
        {
            var from = Str(await Body(ctx), "from");
            return Act(id, o =>
            {
                if (o.items.FirstOrDefault(i => Eq(i.id, itemId)) is not { } it) return Err(404, "Dish not found");
                var f = from != "" ? Stage(from) : StageFields.Take(3).FirstOrDefault(x => Get(it, x) > 0) ?? "";
                if (f is "" or "qty_delivering" || Get(it, f) <= 0) return Err(400, "No dish can move on from that stage.");
                var to = StageFields[Array.IndexOf(StageFields, f) + 1];
                Add(it, f, -1);
                Add(it, to, 1);
                var chef = st.Accounts.FirstOrDefault(a => a.role == "chef");
                var staff = st.Accounts.FirstOrDefault(a => a.role is "staff" or "cashier");
                if (f == "qty_pending")
                    it.assignments.Add(new Assignment { id = NewId(), chef_id = chef?.id ?? "", chef_name = chef?.name ?? "", stage = AssignStage(to) });
                else if (it.assignments.FirstOrDefault(a => a.stage == AssignStage(f)) is { } a)
                {
                    a.stage = AssignStage(to);
                    if (to == "qty_delivering") { a.staff_id = staff?.id; a.staff_name = staff?.name; }
                }
                st.Recompute(o);
                return null;
            }, "order_item_updated");
        });

        app.Map("/ws", st.Hub.Run);
    }
}
