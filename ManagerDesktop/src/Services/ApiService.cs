/*
 * A static HTTP client for the restaurant server's admin, order-history, billing, printing and
 * sign-in endpoints. Most calls build their request through Req, which joins BaseUrl and the path,
 * attaches the bearer Token and serializes the body. They then send it through Send, SendBulk or
 * SendBytes, each of which turns a non-success status into an ApiException built by Failure.
 * Failure reads the server's error and code, and on a 401 passes the request to NoteRefused, which
 * raises OnSessionClosed once per token. Sign-in takes its own route through PostLogin, which
 * sends no bearer and maps a 409 and a "wrong_role" answer to typed exceptions. All state is
 * static and shared: BaseUrl and Token are read when each request is built, and two HttpClients
 * share one handler while differing only in timeout.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

/// <summary>
/// Every caller in the process shares one BaseUrl and one Token. Changing Token affects only
/// requests built after the change, because Req and the image fetches read it at build time.
/// </summary>
public static class ApiService
{
    /// <summary>
    /// null! is only a placeholder until the static constructor's UseHandler call assigns a client,
    /// so the field is set before any method can run.
    /// </summary>
    private static HttpClient _http = null!;
    /// <summary>
    /// Used only through SendBulk. It shares _http's handler, and so its connections, but waits far
    /// longer.
    /// </summary>
    private static HttpClient _bulkHttp = null!;
    /// <summary>
    /// Applies to every call except the four SendBulk callers. A call that overruns it ends in
    /// TaskCanceledException from HttpClient, not in ApiException.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Used by GetOrdersSince, GetOrdersByIds, GetServedHistorySince and GetServedHistoryByIds,
    /// whose answers can hold many rows.
    /// </summary>
    private static readonly TimeSpan BulkRequestTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Thrown only by PostLogin, on a 409 whose body's code is "login_conflict". The caller can
    /// show Conflict and call the same login method again with force set to true.
    /// </summary>
    public sealed class LoginConflictException : Exception
    {
        public LoginConflict Conflict { get; }
        /// <summary>
        /// The exception message is the server's error text from the conflict body.
        /// </summary>
        public LoginConflictException(LoginConflict c) : base(c.error) { Conflict = c; }
    }

    /// <summary>
    /// Runs before the first use of any member, so both clients exist before the first request is
    /// sent.
    /// </summary>
    static ApiService()
    {
        UseHandler(NewHandler());
    }

    /// <summary>
    /// Redirects are followed and gzip bodies are decompressed inside the handler, so the Send
    /// methods read plain text.
    /// </summary>
    private static HttpClientHandler NewHandler() =>
        new() { AllowAutoRedirect = true, AutomaticDecompression = DecompressionMethods.GZip };

    /// <summary>
    /// Both clients wrap the same handler. Because disposeHandler is false, dropping or replacing
    /// the clients leaves the handler open. Tests rely on this to swap in a fake handler and later
    /// restore a fresh one.
    /// </summary>
    private static void UseHandler(HttpMessageHandler handler)
    {
        _http = new HttpClient(handler, disposeHandler: false) { Timeout = RequestTimeout };
        _bulkHttp = new HttpClient(handler, disposeHandler: false) { Timeout = BulkRequestTimeout };
    }

    internal static void UseHandlerForTests(HttpMessageHandler handler) => UseHandler(handler);
    internal static void ResetHandlerForTests() => UseHandler(NewHandler());
    /// <summary>
    /// Exposes Req so tests can check the URL, the Authorization header and the JSON body without
    /// sending anything.
    /// </summary>
    internal static HttpRequestMessage BuildRequestForTests(HttpMethod method, string path, object? body = null) => Req(method, path, body);

    /// <summary>
    /// Case-insensitive reading lets response fields that differ only in letter case match model
    /// properties. WhenWritingNull drops null properties from request bodies: for example,
    /// UpdatePrintSettings(catchUpEnabled: true) sends only {"catchUpEnabled":true}.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Sent as "Bearer" on requests built by Req and by both image fetches, but only when
    /// non-empty. NoteRefused compares a refused request's bearer against this value. PostLogin
    /// never sends it and never sets it.
    /// </summary>
    public static string? Token      { get; set; }
    /// <summary>
    /// Joined to each path by plain string concatenation, so no slash is added or removed. The
    /// clients have no BaseAddress, so this value has to be an absolute address for any request to
    /// be sent.
    /// </summary>
    public static string BaseUrl     { get; set; } = "";
    public static string CustomerAppUrl { get; set; } = "";
    public static string WebsiteName   { get; set; } = "IxraVia";
    public static bool ServicesViewOnly { get; set; }
    public static int PlanChangeBillingWindowHours { get; set; } = 24;
    public static int TrialPlanChangeWindowMinutes { get; set; } = 5;
    /// Identifies this app's platform to the server.
    public static string AppType     { get; set; } =
        OperatingSystem.IsMacOS() ? "macos"
        : OperatingSystem.IsWindows() ? "windows"
        : "";
    /// <summary>
    /// Sent as device_name in each sign-in body.
    /// </summary>
    public static string DeviceLabel { get; set; } = Environment.MachineName;
    /// <summary>
    /// Sent as device_id in each sign-in body, and read from InstallId on every access.
    /// </summary>
    public static string DeviceId    => InstallId.Current;

    /// The session for this Token, already asked about — a burst of requests from the
    /// same closed session asks once.
    private static string? _closedToken;

    /// Raised once for a refused signed-in session, with the notice to show.
    public static event Action<string>? OnSessionClosed;

    /// Shown when a signed-in request is refused and the server names no reason.
    public const string SessionExpiredNotice = "Your sign-in has expired. Please sign in again.";

    /// <summary>
    /// Paths already carry their query strings, escaped by the callers. A null body leaves the
    /// request without content, so GETs and bare POSTs and PUTs such as force-print, pay and the
    /// print-agent claim send no body. Bodies use _opts, so anonymous-object property names go out
    /// exactly as written, such as as_of, keep_device or planId.
    /// </summary>
    private static HttpRequestMessage Req(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, BaseUrl + path);
        if (!string.IsNullOrEmpty(Token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body != null)
            req.Content = new StringContent(JsonSerializer.Serialize(body, _opts), Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>
    /// Ordinary calls take the 15-second client.
    /// </summary>
    private static Task<T> Send<T>(HttpRequestMessage req) => Send<T>(_http, req);
    /// <summary>
    /// Same path as Send&lt;T&gt;, but on the 120-second client.
    /// </summary>
    private static Task<T> SendBulk<T>(HttpRequestMessage req) => Send<T>(_bulkHttp, req);

    /// <summary>
    /// The body is read before the status check so Failure can take the error text from it. On
    /// success, a JSON "null" body yields null even though T is non-nullable, and an empty body
    /// makes the deserializer throw JsonException.
    /// </summary>
    private static async Task<T> Send<T>(HttpClient http, HttpRequestMessage req)
    {
        var resp = await http.SendAsync(req);
        var json = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw Failure(req, resp, json);
        return JsonSerializer.Deserialize<T>(json, _opts)!;
    }

    /// <summary>
    /// Used where the success body carries nothing needed. The body is read only on failure, to
    /// feed Failure.
    /// </summary>
    private static async Task Send(HttpRequestMessage req)
    {
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
            throw Failure(req, resp, await resp.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Returns the raw body, as with the receipt PDFs. On failure the error body is read as text,
    /// so Failure can parse it like any other.
    /// </summary>
    private static async Task<byte[]> SendBytes(HttpRequestMessage req)
    {
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
            throw Failure(req, resp, await resp.Content.ReadAsStringAsync());
        return await resp.Content.ReadAsByteArrayAsync();
    }

    /// A 401 on this device's own signed-in request, outside sign-in, raises
    /// OnSessionClosed once per token. The server's message is shown when its code
    /// is "session_closed".
    private static void NoteRefused(HttpRequestMessage req, string? code, string message)
    {
        var bearer = req.Headers.Authorization?.Parameter;
        // A request sent with an earlier token, or with none, is ignored. For example, a call that
        // left before a fresh sign-in replaced Token says nothing about the new session.
        if (string.IsNullOrEmpty(bearer) || bearer != Token) return;
        // Covers the /auth/logout call in Logout and /auth/print-agent in ExchangePrintAgentToken,
        // since both go through Req.
        if (req.RequestUri?.AbsolutePath.Contains("/auth/") == true) return;   // signing in, not signed in
        // Copying the delegate means a handler unsubscribing after this check cannot leave the
        // loop with a null. With no subscribers the method returns before touching _closedToken,
        // so the token can still be reported later.
        var handlers = OnSessionClosed;
        if (handlers is null) return;
        // Interlocked.Exchange wins for exactly one request, so the same closed session
        // is asked about once.
        if (Interlocked.Exchange(ref _closedToken, bearer) == bearer) return;
        // Only a 401 whose code is "session_closed" and whose message is non-blank shows the
        // server's text. A 401 with any other code, or with a blank message, shows
        // SessionExpiredNotice.
        var notice = code == "session_closed" && !string.IsNullOrWhiteSpace(message)
            ? message
            : SessionExpiredNotice;
        // Each handler runs inside its own try/catch, so one that throws neither stops the rest
        // nor replaces the ApiException that Failure goes on to return.
        foreach (var handler in handlers.GetInvocationList())
        {
            try { ((Action<string>)handler)(notice); } catch { }
        }
    }

    internal static void ResetSessionClosedForTests()
    {
        // Clearing _closedToken lets the next test's refusal fire again for a token a previous
        // test already reported.
        OnSessionClosed = null;
        _closedToken = null;
    }

    /// Asks the server whether this device's signed-in session still stands.
    /// Throws exactly as a failed request does — the "session_closed" it answers with
    /// comes out through NoteRefused as the end.
    public static Task CheckSession() => Send(Req(HttpMethod.Get, "/admin/sessions"));

    /// <summary>
    /// Builds the exception but does not throw it; every caller throws the result itself.
    /// </summary>
    private static ApiException Failure(HttpRequestMessage req, HttpResponseMessage resp, string json)
    {
        // A non-JSON body, such as an HTML error page, makes Deserialize throw, and a JSON array
        // or string makes TryGetProperty throw. Both are caught, leaving "Request failed" and an
        // empty code.
        string message = "Request failed";
        string code = "";
        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(json, _opts);
            if (doc.TryGetProperty("error", out var err)) message = err.GetString() ?? message;
            if (doc.TryGetProperty("code", out var c)) code = c.GetString() ?? "";
        }
        catch { }
        // Only a 401 consults NoteRefused; a 403 or a 500 just becomes an ApiException.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            NoteRefused(req, code, message);
        // Only a Retry-After given in seconds fills Delta; one given as a date passes null. The
        // status is passed as its number, such as 429.
        return new ApiException((int)resp.StatusCode, message, resp.Headers.RetryAfter?.Delta);
    }

    // ── Auth ──────────────────────────────────────────────────────────────────

    /// Admin sign-in (email + password) against /auth/login/desktop. A "login_conflict"
    /// on another device comes back as LoginConflictException for the caller to ask
    /// about and retry with force.
    public static Task<AuthUser?> Login(string email, string password, bool force = false) =>
        PostLogin("/auth/login/desktop", new
        {
            email,
            password,
            app_type = AppType,
            device_name = DeviceLabel,
            device_id = DeviceId,
            force
        });

    /// Cashier sign-in with the restaurant's URL, username and password.
    public static Task<AuthUser?> LoginCashier(string restaurantUrl, string username, string password, bool force = false) =>
        PostLogin("/auth/login/desktop", new
        {
            restaurant_url = restaurantUrl,
            username,
            password,
            app_type = AppType,
            device_name = DeviceLabel,
            device_id = DeviceId,
            force
        });

    /// Printing-station sign-in, asking for the "printing" function.
    public static Task<AuthUser?> LoginPrinting(string restaurantUrl, string username, string password, bool force = false) =>
        PostLogin("/auth/login", new
        {
            restaurant_url = restaurantUrl,
            username,
            password,
            app_type = AppType,
            device_name = DeviceLabel,
            device_id = DeviceId,
            functions = new[] { "printing" },
            force
        });

    /// <summary>
    /// Builds its request itself rather than through Req, so no Authorization header goes out even
    /// when an old Token is set. A 401 here never reaches Failure or NoteRefused. The body is
    /// serialized with default options rather than _opts.
    /// </summary>
    private static async Task<AuthUser?> PostLogin(string path, object body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        var resp = await _http.SendAsync(req);
        var json = await resp.Content.ReadAsStringAsync();

        // Failures are tried in order: a sign-in conflict, then a wrong role, then a plain
        // message.
        if (!resp.IsSuccessStatusCode)
        {
            // Another device is using this account: ask what to do about it.
            if (resp.StatusCode == HttpStatusCode.Conflict)
            {
                var c = JsonSerializer.Deserialize<LoginConflict>(json, _opts);
                // A 409 with any other code falls through to the plain message below.
                if (c?.code == "login_conflict") throw new LoginConflictException(c);
            }
            // Kept when the body names no error. For example, a 502 with an empty body gives "The
            // server at … did not answer the sign-in (HTTP 502)."
            string message = NoSignInAnswer(resp);
            string code = "";
            string role = "";
            try
            {
                var doc = JsonSerializer.Deserialize<JsonElement>(json, _opts);
                if (doc.TryGetProperty("error", out var err)) message = err.GetString() ?? message;
                if (doc.TryGetProperty("code", out var c)) code = c.GetString() ?? "";
                // With "wrong_role" the account's role tells which page would do.
                if (doc.TryGetProperty("role", out var r)) role = r.GetString() ?? "";
            }
            catch { }
            // Role is empty when the body carries no "role" field.
            if (code == "wrong_role") throw new WrongRoleException(message, role);
            // A plain Exception rather than an ApiException, so the caller gets the text with no
            // status code attached.
            throw new Exception(message);
        }

        LoginResponse? login;
        // A success body that is not JSON, such as an HTML page returned with 200, is reported
        // with NoSignInAnswer, giving "(HTTP 200)".
        try { login = JsonSerializer.Deserialize<LoginResponse>(json, _opts); }
        catch (JsonException) { throw new Exception(NoSignInAnswer(resp)); }
        // A success without a user returns null rather than throwing.
        if (login?.user == null) return null;
        // The token and restaurant_url arrive at the top level of the response and are copied onto
        // the user, so the caller gets one object. ApiService.Token is left unchanged here.
        login.user.token = login.token;
        login.user.restaurant_url = login.restaurant_url;
        return login.user;
    }

    /// A sign-in with neither an error to show nor a session to open.
    private static string NoSignInAnswer(HttpResponseMessage resp) =>
        $"The server at {BaseUrl} did not answer the sign-in (HTTP {(int)resp.StatusCode}).";

    /// <summary>
    /// Thrown only by PostLogin, when the server's code is "wrong_role".
    /// </summary>
    public sealed class WrongRoleException : Exception
    {
        public string Role { get; }
        public WrongRoleException(string message, string role) : base(message) { Role = role; }
    }

    /// Ends the session server-side; keepDevice asks the server to keep this device
    /// registered. Failures are ignored.
    public static async Task Logout(bool keepDevice = false)
    {
        // With keepDevice false the request has no body; with true it sends {"keep_device":true}.
        var req = Req(HttpMethod.Post, "/auth/logout", keepDevice ? new { keep_device = true } : null);
        // Every failure, network errors included, is swallowed. Because the path holds "/auth/", a
        // 401 here never raises OnSessionClosed.
        try { await Send(req); } catch { }
    }

    // ── Restaurant ────────────────────────────────────────────────────────────

    public static async Task<Restaurant?> GetRestaurant()
    {
        var r = await Send<Restaurant>(Req(HttpMethod.Get, "/admin/restaurant"));
        // Sets the shared currency and time zone as a side effect. An empty field keeps whatever
        // value was set before.
        if (r != null && !string.IsNullOrEmpty(r.menu_currency))
            CurrencyUtil.Current = r.menu_currency;
        if (r != null && !string.IsNullOrEmpty(r.timezone))
            TimeZoneUtil.Current = r.timezone;
        return r;
    }

    public static Task UpdateRestaurant(object body) => Send(Req(HttpMethod.Put, "/admin/restaurant", body));

    // Price add-ons.
    public static Task<List<PriceAddon>> GetPriceAddons() =>
        Send<List<PriceAddon>>(Req(HttpMethod.Get, "/admin/price-addons"))!;
    public static Task CreatePriceAddon(object body) => Send(Req(HttpMethod.Post, "/admin/price-addons", body));
    /// <summary>
    /// Sends {"ids":[…]} in the order given.
    /// </summary>
    public static Task ReorderPriceAddons(List<string> ids) => Send(Req(HttpMethod.Put, "/admin/price-addons/reorder", new { ids }));
    public static Task DeletePriceAddon(string id) => Send(Req(HttpMethod.Delete, $"/admin/price-addons/{id}"));

    public static Task UpdateTips(object body) => Send(Req(HttpMethod.Put, "/admin/tips", body));

    public static Task<OrderStats> GetOrderStats() =>
        Send<OrderStats>(Req(HttpMethod.Get, "/admin/orders/stats"))!;

    public static Task<DashboardStats> GetDashboardStats() =>
        Send<DashboardStats>(Req(HttpMethod.Get, "/admin/dashboard-stats"))!;

    // ── Orders ────────────────────────────────────────────────────────────────

    public static Task<List<Order>> GetOrders() =>
        Send<List<Order>>(Req(HttpMethod.Get, "/admin/orders"))!;

    /// <summary>
    /// Sort is escaped; limit and offset go out as plain integers. From, to and day are each added
    /// only when given, so SearchOrders(s, null, null, 50, 100) sends just sort, limit=50 and
    /// offset=100.
    /// </summary>
    public static Task<OrderSearchPage> SearchOrders(string sort, DateTime? from, DateTime? to, int limit, int offset, DateTime? day = null)
    {
        var path = $"/admin/orders/search?sort={Uri.EscapeDataString(sort)}&limit={limit}&offset={offset}";
        // Only the calendar date is sent; the time of day and the Kind are dropped. The invariant
        // culture keeps the digits and separators fixed whatever the machine's culture.
        if (from is DateTime f) path += "&from=" + f.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (to is DateTime t) path += "&to=" + t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (day is DateTime d) path += "&day=" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return Send<OrderSearchPage>(Req(HttpMethod.Get, path))!;
    }

    public static Task<List<Order>> GetOrdersToday() =>
        Send<List<Order>>(Req(HttpMethod.Get, "/admin/orders?today=1"))!;

    public static Task<List<Order>> GetOrdersSince(DateTime sinceUtc, string? afterId, int limit)
    {
        // Converted to UTC at whole-second precision with a Z suffix; a value of Unspecified kind
        // is treated as local by ToUniversalTime. Escaping turns the colons into %3A.
        var path = $"/admin/orders?since={Uri.EscapeDataString(sinceUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))}&limit={limit}";
        // afterId is added only when non-empty, to continue a page from that order id.
        if (!string.IsNullOrEmpty(afterId))
            path += "&after=" + Uri.EscapeDataString(afterId);
        return SendBulk<List<Order>>(Req(HttpMethod.Get, path))!;
    }

    public static Task<DailyStatsResponse> GetOrderDailyStats(int days)
    {
        // The dates are UTC calendar days, not the restaurant's. With days 7, from is today minus
        // 6, giving seven days inclusive; with days 1, from equals today.
        var today = DateTime.UtcNow.Date;
        var from = today.AddDays(-(days - 1));
        var inv = CultureInfo.InvariantCulture;
        var path = $"/admin/order-daily-stats?from={from.ToString("yyyy-MM-dd", inv)}&to={today.ToString("yyyy-MM-dd", inv)}";
        return Send<DailyStatsResponse>(Req(HttpMethod.Get, path))!;
    }

    public static Task<DaySummaryResponse> GetOrderDaySummary() =>
        Send<DaySummaryResponse>(Req(HttpMethod.Get, "/admin/orders/day-summary"))!;

    public static Task<DayManifestResponse> GetOrderDayManifest(string day) =>
        Send<DayManifestResponse>(Req(HttpMethod.Get, "/admin/orders/manifest?day=" + Uri.EscapeDataString(day)))!;

    public static Task<ServedDaySummaryResponse> GetServedDaySummary() =>
        Send<ServedDaySummaryResponse>(Req(HttpMethod.Get, "/admin/served-history/day-summary"))!;

    public static Task<ServedManifestResponse> GetServedDayManifest(string day) =>
        Send<ServedManifestResponse>(Req(HttpMethod.Get, "/admin/served-history/manifest?day=" + Uri.EscapeDataString(day)))!;

    public static Task<List<Order>> GetOrdersByIds(IEnumerable<string> ids) =>
        SendBulk<List<Order>>(Req(HttpMethod.Get, "/admin/orders?ids=" + Uri.EscapeDataString(string.Join(",", ids))))!;

    public static Task<List<ServedRow>> GetServedHistorySince(DateTime sinceUtc, int limit) =>
        SendBulk<List<ServedRow>>(Req(HttpMethod.Get, $"/admin/served-history?since={Uri.EscapeDataString(sinceUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))}&limit={limit}"))!;

    public static Task<List<ServedRow>> GetServedHistoryByIds(IEnumerable<string> ids) =>
        SendBulk<List<ServedRow>>(Req(HttpMethod.Get, "/admin/served-history?ids=" + Uri.EscapeDataString(string.Join(",", ids))))!;

    /// <summary>
    /// The answer is the status alone: success, or an ApiException from Failure.
    /// </summary>
    public static Task HistorySyncDue() => Send(Req(HttpMethod.Get, "/admin/download-all"));
    /// <summary>
    /// Same path as HistorySyncDue, but as a POST with no body.
    /// </summary>
    public static Task HistorySyncDone() => Send(Req(HttpMethod.Post, "/admin/download-all"));

    public static Task<Order> GetOrder(string id) =>
        Send<Order>(Req(HttpMethod.Get, $"/admin/orders/{id}"))!;

    public static Task ForcePrintOrder(string id) => Send(Req(HttpMethod.Post, $"/admin/orders/{id}/force-print"));
    public static Task ReprintOrder(string id) => Send(Req(HttpMethod.Post, $"/admin/orders/{id}/reprint"));
    public static Task DontPrintOrder(string id) => Send(Req(HttpMethod.Post, $"/admin/orders/{id}/dont-print"));
    /// <summary>
    /// A PUT with no body; the id in the path is enough.
    /// </summary>
    public static Task MarkOrderPaid(string id) => Send(Req(HttpMethod.Put, $"/admin/orders/{id}/pay"));
    public static Task<ReceiptResponse?> GetOrderReceipt(string id) =>
        Send<ReceiptResponse>(Req(HttpMethod.Get, $"/admin/orders/{id}/receipt"));
    /// The order's receipt as a PDF.
    public static Task<byte[]> GetOrderReceiptPdf(string id) =>
        SendBytes(Req(HttpMethod.Get, $"/admin/orders/{id}/receipt/pdf"));
    /// The given receipt drawn as a PDF by the server.
    public static Task<byte[]> RenderReceiptPdf(Receipt receipt) =>
        SendBytes(Req(HttpMethod.Post, "/admin/receipt/pdf", receipt));
    /// The receipt's QR image, served by the server.
    public static string ReceiptQRUrl(string restaurantUrl, string orderId) =>
        $"{BaseUrl}/receipt/{Uri.EscapeDataString(restaurantUrl)}/{Uri.EscapeDataString(orderId)}/qr";
    public static Task<ReceiptFormatResponse> GetReceiptFormat() =>
        Send<ReceiptFormatResponse>(Req(HttpMethod.Get, "/admin/receipt-format"))!;

    public static Task<RefundResult> RefundOrder(string orderId, long amount) =>
        Send<RefundResult>(Req(HttpMethod.Post, $"/admin/orders/{orderId}/refund", new { amount }))!;

    public static Task CancelOrderItem(string orderId, string itemId, string stage) =>
        Send(Req(HttpMethod.Post, $"/admin/orders/{orderId}/items/{itemId}/cancel", new { stage }));

    public static Task CompleteOrder(string orderId) =>
        Send(Req(HttpMethod.Post, $"/admin/orders/{orderId}/complete"));

    public static Task CompleteOrderItem(string orderId, string itemId, string stage) =>
        Send(Req(HttpMethod.Post, $"/admin/orders/{orderId}/items/{itemId}/complete", new { stage }));

    /// <summary>
    /// Same path as CompleteAllOrders, but read with GET for a count only.
    /// </summary>
    public static Task<CompleteAllCount> CountCompleteAll() =>
        Send<CompleteAllCount>(Req(HttpMethod.Get, "/admin/orders/complete-all"))!;

    public static Task<CompleteAllResult> CompleteAllOrders(string asOf) =>
        Send<CompleteAllResult>(Req(HttpMethod.Post, "/admin/orders/complete-all", new { as_of = asOf }))!;

    // ── Categories ────────────────────────────────────────────────────────────

    public static Task<List<Category>> GetCategories() =>
        Send<List<Category>>(Req(HttpMethod.Get, "/admin/categories"))!;

    public static Task<Category> CreateCategory(object body) =>
        Send<Category>(Req(HttpMethod.Post, "/admin/categories", body))!;

    public static Task UpdateCategory(string id, object body) =>
        Send(Req(HttpMethod.Put, $"/admin/categories/{id}", body));

    public static Task DeleteCategory(string id) =>
        Send(Req(HttpMethod.Delete, $"/admin/categories/{id}"));

    // ── Menu items ────────────────────────────────────────────────────────────

    public static Task<List<MenuItem>> GetMenuItems() =>
        Send<List<MenuItem>>(Req(HttpMethod.Get, "/admin/menu-items"))!;

    public static Task<MenuItem> CreateMenuItem(object body) =>
        Send<MenuItem>(Req(HttpMethod.Post, "/admin/menu-items", body))!;

    public static Task UpdateMenuItem(string id, object body) =>
        Send(Req(HttpMethod.Put, $"/admin/menu-items/{id}", body));

    public static Task DeleteMenuItem(string id) =>
        Send(Req(HttpMethod.Delete, $"/admin/menu-items/{id}"));

    // ── Sold out ──────────────────────────────────────────────────────────────

    public static class SoldOutLength
    {
        /// <summary>
        /// The values sent as length by SetMenuItemSoldOut and SetAllMenuItemsSoldOut.
        /// </summary>
        public const string For4Hours      = "4h";
        public const string RestOfToday    = "today";
        public const string Indefinitely   = "indefinitely";
        public const string Off            = "off";
    }

    public static Task<SoldOutChange?> SetMenuItemSoldOut(string id, string length) =>
        Send<SoldOutChange>(Req(HttpMethod.Put, $"/admin/menu-items/{id}/sold-out", new { length }));

    /// One call for the whole venue.
    public static async Task<List<SoldOutChange>> SetAllMenuItemsSoldOut(string length)
    {
        var res = await Send<SoldOutChanges>(
            Req(HttpMethod.Put, "/admin/menu-items/sold-out", new { length }));
        // A null body becomes an empty list, so callers can iterate without a null check.
        return res?.items ?? new List<SoldOutChange>();
    }

    // ── Image upload ──────────────────────────────────────────────────────────

    public static async Task<string?> UploadMenuItemImage(string id, byte[] bytes, string fileName)
    {
        // Disposing the form after the send also disposes the byte content added to it.
        using var form = new MultipartFormDataContent();
        var content = new ByteArrayContent(bytes);
        // The MIME type comes from the file name's extension, with case ignored. "dish.PNG" gives
        // image/png, and an unknown extension gives application/octet-stream.
        content.Headers.ContentType = new MediaTypeHeaderValue(MimeType(fileName));
        form.Add(content, "image", fileName);

        // Built with no body so Req adds only the URL and the Authorization header. Setting the
        // form afterwards supplies the multipart Content-Type with its boundary.
        var req = Req(HttpMethod.Post, $"/admin/menu-items/{id}/image");
        req.Content = form;

        var result = await Send<UploadedImage>(req);
        // Null when the body is null or has no image_url.
        return result?.image_url;
    }

    // ── Tables ────────────────────────────────────────────────────────────────

    public static Task<List<Table>> GetTables() =>
        Send<List<Table>>(Req(HttpMethod.Get, "/admin/tables"))!;

    public static Task CreateTable(object body) =>
        Send(Req(HttpMethod.Post, "/admin/tables", body));

    public static Task UpdateTable(string id, object body) =>
        Send(Req(HttpMethod.Put, $"/admin/tables/{id}", body));

    public static Task DeleteTable(string id) =>
        Send(Req(HttpMethod.Delete, $"/admin/tables/{id}"));

    /// <summary>
    /// Only builds the address; no request is sent and the id is inserted as given.
    /// </summary>
    public static string TableQRUrl(string id) => $"{BaseUrl}/admin/tables/{id}/qr";

    /// The QR for the restaurant pickup page, straight from the server.
    public static string TakeAwayQRUrl() => $"{BaseUrl}/admin/takeaway/qr";

    /// <summary>
    /// The values sent as length by SetTakeawayPause and SetTakeawayBusy.
    /// </summary>
    public static class TakeawayLength
    {
        public const string For20Minutes      = "20m";
        public const string For30Minutes      = "30m";
        public const string For45Minutes      = "45m";
        public const string For1Hour          = "1h";
        public const string For1Hour30Minutes = "1h30m";
        public const string For2Hours         = "2h";
        public const string For2Hours30Minutes = "2h30m";
        public const string For3Hours         = "3h";
        public const string RestOfToday       = "today";
        public const string Indefinitely      = "indefinitely";
        public const string Off               = "off";
    }

    public static Task<TakeawayPause?> SetTakeawayPause(string length) =>
        Send<TakeawayPause>(Req(HttpMethod.Put, "/admin/takeaway-pause", new { length }));

    public static Task<TakeawayBusy?> SetTakeawayBusy(int minutes, string length) =>
        Send<TakeawayBusy>(Req(HttpMethod.Put, "/admin/takeaway-busy", new { minutes, length }));

    // ── Service ───────────────────────────────────────────────────────────────

    public static Task<ServiceInfo?> GetService() =>
        Send<ServiceInfo>(Req(HttpMethod.Get, "/admin/service"));
    /// <summary>
    /// Same endpoint as GetService, read into the fuller model. Fields the lighter model lacks are
    /// simply ignored there.
    /// </summary>
    public static Task<ServiceInfoFull?> GetServiceFull() =>
        Send<ServiceInfoFull>(Req(HttpMethod.Get, "/admin/service"));
    public static Task<ServiceInfoFull?> StartTrial(int planId) =>
        Send<ServiceInfoFull>(Req(HttpMethod.Post, "/admin/service/trial", new { planId }));
    public static Task<SubscribeResult?> Subscribe(int planId) =>
        Send<SubscribeResult>(Req(HttpMethod.Post, "/admin/service/subscribe", new { planId }));
    public static Task CancelSubscription() =>
        Send(Req(HttpMethod.Post, "/admin/service/cancel", null));
    public static Task<SubscribeResult?> PayInvoices(string returnPath) =>
        Send<SubscribeResult>(Req(HttpMethod.Post, "/admin/service/pay-invoices", new { returnPath }));
    public static Task<CreditsData?> GetCredits() =>
        Send<CreditsData>(Req(HttpMethod.Get, "/admin/credits"));
    public static Task<CheckoutUrlResponse?> CreateCreditCheckout(long amountCents) =>
        Send<CheckoutUrlResponse>(Req(HttpMethod.Post, "/admin/credits/checkout", new { amountCents }));
    public static Task<CheckoutUrlResponse?> CreateSetupCheckout() =>
        Send<CheckoutUrlResponse>(Req(HttpMethod.Post, "/admin/service/setup-checkout", null));

    /// Reports this app's version to the server.
    public static Task ReportDesktopVersion(string version) =>
        Send(Req(HttpMethod.Post, "/admin/desktop/version-report",
            new { version }));
    public static Task<InvoicesResponse?> GetInvoices(int page = 1) =>
        Send<InvoicesResponse>(Req(HttpMethod.Get, $"/admin/invoices?page={page}"));
    public static Task<List<PaymentMethod>?> GetPaymentMethods() =>
        Send<List<PaymentMethod>>(Req(HttpMethod.Get, "/admin/payment-methods"));
    public static Task DeletePaymentMethod(string id) =>
        Send(Req(HttpMethod.Delete, $"/admin/payment-methods/{id}"));
    public static Task<ReceiveAccount?> GetReceiveAccount() =>
        Send<ReceiveAccount>(Req(HttpMethod.Get, "/admin/receive-account"));
    public static Task SaveReceiveAccount(string accountId) =>
        Send(Req(HttpMethod.Put, "/admin/receive-account", new { account = accountId }));
    public static Task<SquareAccount?> GetSquareAccount() =>
        Send<SquareAccount>(Req(HttpMethod.Get, "/admin/square-account"));
    public static async Task<string?> GetStripeConnectURL()
    {
        var res = await Send<JsonElement>(Req(HttpMethod.Get, "/admin/stripe-connect/oauth-url"));
        // Null when the answer has no url field.
        return res.TryGetProperty("url", out var u) ? u.GetString() : null;
    }

    // ── Employees ─────────────────────────────────────────────────────────────

    public static Task<List<StaffMember>> GetStaff() =>
        Send<List<StaffMember>>(Req(HttpMethod.Get, "/admin/staff"))!;

    public static Task CreateChef(object body) => Send(Req(HttpMethod.Post, "/admin/chefs", body));
    public static Task CreateStaff(object body) => Send(Req(HttpMethod.Post, "/admin/staff", body));
    public static Task CreateCashier(object body) => Send(Req(HttpMethod.Post, "/admin/cashiers", body));

    public static Task DeleteStaff(string id) =>
        Send(Req(HttpMethod.Delete, $"/admin/staff/{id}"));

    public static Task UpdateStaffPassword(string id, string password) =>
        Send(Req(HttpMethod.Put, $"/admin/staff/{id}/password", new { password }));

    public static Task<StaffPassword?> GetStaffPassword(string id) =>
        Send<StaffPassword>(Req(HttpMethod.Get, $"/admin/staff/{id}/password"));

    public static Task<StaffCapacity?> GetStaffCapacity() =>
        Send<StaffCapacity>(Req(HttpMethod.Get, "/admin/staff-capacity"));

    // ── Printing ──────────────────────────────────────────────────────────────

    public static Task<List<PrinterInfo>> GetPrinters() =>
        Send<List<PrinterInfo>>(Req(HttpMethod.Get, "/printing/printers"))!;
    public static Task<PrinterCapabilities?> GetPrinterCapabilities() =>
        Send<PrinterCapabilities>(Req(HttpMethod.Get, "/printing/printer-capabilities"));

    public static Task<CreatePrinterResult?> CreatePrinter(object body) =>
        Send<CreatePrinterResult>(Req(HttpMethod.Post, "/printing/printers", body));

    public static Task UpdatePrinter(string id, object body) =>
        Send(Req(HttpMethod.Put, $"/printing/printers/{id}", body));

    public static Task DeletePrinter(string id) =>
        Send(Req(HttpMethod.Delete, $"/printing/printers/{id}"));

    public static Task<PrintSettings?> GetPrintSettings() =>
        Send<PrintSettings>(Req(HttpMethod.Get, "/printing/print-settings"));

    public static Task<PrintSettings?> UpdatePrintSettings(
        int? pickupWindowMinutes = null, bool? catchUpEnabled = null,
        int? pickupWindowOrders = null) =>
        Send<PrintSettings>(Req(HttpMethod.Put, "/printing/print-settings",
            new { pickupWindowMinutes, catchUpEnabled, pickupWindowOrders }));

    public static Task<CreatePrintAgentResult?> CreatePrintAgent(object body) =>
        Send<CreatePrintAgentResult>(Req(HttpMethod.Post, "/printing/print-agents", body));

    public static Task ClaimPrintAgent(string id) =>
        Send(Req(HttpMethod.Put, $"/printing/print-agents/{id}/session"));

    public static Task DeletePrintAgent(string id) =>
        Send(Req(HttpMethod.Delete, $"/printing/print-agents/{id}"));

    public static Task<PrintAgentSession?> ExchangePrintAgentToken(string deviceToken) =>
        Send<PrintAgentSession>(Req(HttpMethod.Post, "/auth/print-agent", new { deviceToken }));

    // ── Image bytes ───────────────────────────────────────────────────────────

    public static async Task<byte[]> FetchImageBytes(string url)
    {
        // The URL is used as given, not prefixed by BaseUrl, and the bearer Token is attached to
        // whatever host it names.
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(Token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // Runs on the 15-second client. A 401 carrying the current Token reaches NoteRefused
        // through Failure like any admin call.
        var resp = await _http.SendAsync(req);
        // An error page is not an image: it fails like any other request.
        if (!resp.IsSuccessStatusCode)
            throw Failure(req, resp, await resp.Content.ReadAsStringAsync());
        return await resp.Content.ReadAsByteArrayAsync();
    }

    /// The idle screensaver's revalidating fetch: one GET with If-Modified-Since,
    /// so an unchanged image costs a bare 304 and no pixels cross the wire.
    /// A success carries the bytes and the validator to send next time; anything
    /// else comes back without bytes, for the caller to count.
    public static async Task<(HttpStatusCode Status, byte[]? Bytes, DateTimeOffset? LastModified)>
        FetchImageIfModified(string url, DateTimeOffset? heldSince)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(Token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // With no held validator, the GET is unconditional and a success returns the whole image.
        if (heldSince is DateTimeOffset since)
            req.Headers.IfModifiedSince = since;
        // The response is disposed once its bytes have been read.
        using var resp = await _http.SendAsync(req);
        // A 304 is not a success code, so it comes back as (NotModified, null, null), and the
        // caller keeps its earlier validator. A 401 here never passes through Failure, so it never
        // raises OnSessionClosed.
        if (!resp.IsSuccessStatusCode)
            return (resp.StatusCode, null, null);
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        // LastModified is null when the server sends no such header, so the next call goes out
        // unconditional.
        return (resp.StatusCode, bytes, resp.Content.Headers.LastModified);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string MimeType(string path) =>
        System.IO.Path.GetExtension(path).ToLower() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
}
