/*
 * Keeps one restaurant's order history in a local SQLite file: orders with their items, charged
 * add-ons and refunds, served dishes and the receipt layout. Initialize must run first; it sets
 * the connection string and restaurant, creates or upgrades the schema and converts text ids to
 * 16-byte blobs, and before it or after Close the data methods return empty results or do nothing.
 * SyncOrders and SyncServed take a throttled turn, page through ApiService on the thread pool and
 * feed the upsert methods. Each query opens its own connection, money is stored as dollars and
 * handed out as cents, and timestamps are stored as sortable UTC text.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

/// <summary>
/// Local SQLite store of one restaurant's order history, so it loads instantly
/// and stays browsable offline. Sync pulls orders updated since the previous sync.
/// </summary>
public static class LocalDbService
{
    /// <summary>
    /// The file's path.
    /// </summary>
    public static string DatabasePath { get; private set; } = "";

    /// <summary>
    /// WHOSE orders this file holds: the restaurant it was opened for
    /// (Initialize). 0 until then.
    /// </summary>
    public static long RestaurantId { get; private set; }

    /// <summary>
    /// Connection string of the open file, set by Initialize and emptied by Close. Each data method
    /// checks it first and returns early while it is empty, and the sync tasks read it from the
    /// thread pool.
    /// </summary>
    static string _connStr = "";

    /// <summary>
    /// The restaurant URL this file was opened under.
    /// </summary>
    public static string RestaurantUrl { get; private set; } = "";

    // When sync was last started, one mark per restaurant on this device. The
    // clock only throttles; how far sync has got is the orders' own updated_at,
    // kept in order_sync_watermark.
    private static readonly Dictionary<long, DateTime> _lastSyncUtc = new();
    /// <summary>
    /// The served-dish sync's marks, kept apart from _lastSyncUtc so that an order sync and a
    /// served sync each get their own once-a-minute turn.
    /// </summary>
    private static readonly Dictionary<long, DateTime> _lastServedSyncUtc = new();

    // Every id column, with the table it belongs to: a server-issued id, which
    // is 36 CHARACTERS as text and 16 BYTES as stored here.
    private static readonly (string Table, string[] Ids)[] IdColumns =
    [
        ("orders", ["order_id", "table_id"]), ("order_items", ["id", "order_id"]),
        ("order_price_addons", ["id", "order_id"]), ("served_history", ["id", "order_id", "order_item_id"])
    ];

    // Sync calls at least this far apart, per restaurant.
    private static readonly TimeSpan MinSyncInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Clears both throttle maps under the same lock TakeSyncTurn uses, so the next SyncOrders or
    /// SyncServed for any restaurant is granted at once.
    /// </summary>
    internal static void ResetSyncThrottleForTests()
    {
        lock (_syncThrottleLock)
        {
            _lastSyncUtc.Clear();
            _lastServedSyncUtc.Clear();
        }
    }

    /// <summary>
    /// Turns a server id into the form the id columns store: a UUID-shaped string becomes its 16
    /// raw bytes, anything else passes through as text, and null becomes DBNull. Every lookup by id
    /// has to go through here too, because SQLite never treats a blob and a text value as equal, so
    /// a text id would miss the blob stored for it.
    /// </summary>
    internal static object IdToDb(string? id)
    {
        if (id is null) return DBNull.Value;
        // Not an id in the server's shape: leave it as text instead of throwing.
        if (id.Length != 36 || id[8] != '-' || id[13] != '-' || id[18] != '-' || id[23] != '-') return id;
        // Only the dashes at indexes 8, 13, 18 and 23 have been checked so far, so removing dashes
        // leaves exactly 32 characters only when there were no others; the hex test then rejects
        // anything else, e.g. a correctly dashed 36-character string containing a 'g' is kept as
        // text.
        var hex = id.Replace("-", "");
        if (hex.Length != 32 || !hex.All(char.IsAsciiHexDigit)) return id;
        // Convert.FromHexString reads two hex digits per byte, so 32 digits give 16 bytes in the
        // order they appear in the text.
        return Convert.FromHexString(hex);
    }

    /// <summary>
    /// Reverses IdToDb: a 16-byte blob becomes lower-case hex in 8-4-4-4-12 groups, and any other
    /// value is read back as text. An id that arrived with upper-case hex therefore comes back
    /// lower-case; the dictionaries and sets keyed by ids in this class compare them with
    /// OrdinalIgnoreCase, which matches either form.
    /// </summary>
    internal static string? IdFromDb(SqliteDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        // A text value, including a non-UUID id that IdToDb left as text, is returned unchanged.
        if (r.GetValue(i) is not byte[] bytes || bytes.Length != 16) return r.GetString(i);
        var hex = Convert.ToHexString(bytes).ToLowerInvariant();
        // The 32 hex digits are cut after 8, 12, 16 and 20 characters to rebuild the dashed
        // 36-character form.
        return $"{hex.Substring(0, 8)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex[20..]}";
    }

    /// <summary>
    /// Fills <c>paid_amount</c> on a database made before the column existed: a paid
    /// order cost what is left of it once refunds are taken out, and the watermarks
    /// are emptied so the next sync passes back over what they already hold.
    /// </summary>
    private static void FillPaidAmounts(SqliteConnection conn)
    {
        // Runs only when AddColumnIfMissing has just created paid_amount. Totals are dollars here,
        // so a paid order with total 20.0 and refunded 5.0 gets 15.0, and any unpaid order gets 0.
        // Emptying order_sync_watermark makes the next SyncOrders ask for the last ten years, so
        // the server's own paid_amount then overwrites these values for every order it still
        // returns.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE orders SET paid_amount = CASE WHEN payment_status = 'paid' THEN total - refunded ELSE 0 END;
            DELETE FROM order_sync_watermark;
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds a column that a database created before it lacks. True when the
    /// column was added, false when it was already there.
    /// </summary>
    private static bool AddColumnIfMissing(SqliteConnection conn, string table, string column, string ddl)
    {
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('" + table + "') WHERE name=@c";
            check.Parameters.AddWithValue("@c", column);
            if (Convert.ToInt64(check.ExecuteScalar() ?? 0L) > 0) return false;
        }
        // SQLite refuses to add a NOT NULL column without a non-null default, so each ddl
        // Initialize passes carries a DEFAULT, which the existing rows take.
        using var alter = conn.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {ddl}";
        alter.ExecuteNonQuery();
        // True tells Initialize that the table has just been widened, the one case in which
        // FillPaidAmounts must run.
        return true;
    }

    /// <summary>
    /// Opens (and creates the schema of) the database of the given restaurant,
    /// under the app folder.
    /// </summary>
    public static void Initialize(string folder, long restaurantId, string restaurantUrl = "")
    {
        // The static state is set before any schema work, so if opening or upgrading fails below,
        // the class still points at this file and restaurant.
        var path = HistoryLocation.PathIn(folder, restaurantId, restaurantUrl);
        DatabasePath = path;
        RestaurantId = restaurantId;
        // A null URL is stored as "", so RestaurantUrl is never null.
        RestaurantUrl = restaurantUrl ?? "";
        _connStr = $"Data Source={path}";
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // CREATE TABLE IF NOT EXISTS leaves an existing table in whatever shape it already has,
        // which is why the later columns are added separately after this batch.
        cmd.CommandText = """
            -- Every id column is BLOB: a server UUID's 16 bytes, not its 36 characters
            -- (see IdToDb). The tables keyed by one are WITHOUT ROWID: each row is kept in
            -- its primary key's own tree, so the id is stored once rather than once in the
            -- table and again in the key's index. A file from before either change is
            -- converted by StoreIdsAsBytes.
            CREATE TABLE IF NOT EXISTS orders (
                order_id       BLOB NOT NULL PRIMARY KEY,
                restaurant_id  INTEGER NOT NULL DEFAULT 0,
                table_id       BLOB,
                customer_name  TEXT,
                table_name     TEXT NOT NULL DEFAULT '',
                order_number   INTEGER,
                status         TEXT NOT NULL DEFAULT '',
                payment_status TEXT NOT NULL DEFAULT '',
                total          REAL NOT NULL DEFAULT 0,
                notes          TEXT NOT NULL DEFAULT '',
                created_at     TEXT NOT NULL DEFAULT '',
                updated_at     TEXT NOT NULL DEFAULT ''
            ) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS idx_orders_updated_at ON orders(updated_at);

            CREATE TABLE IF NOT EXISTS order_items (
                id            BLOB NOT NULL PRIMARY KEY,
                order_id      BLOB NOT NULL,
                name          TEXT NOT NULL DEFAULT '',
                price         REAL NOT NULL DEFAULT 0,
                quantity      INTEGER NOT NULL DEFAULT 0,
                qty_cancelled INTEGER NOT NULL DEFAULT 0
            ) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS idx_order_items_order_id ON order_items(order_id);

            CREATE TABLE IF NOT EXISTS menu_items (
                id            TEXT NOT NULL PRIMARY KEY,
                restaurant_id INTEGER NOT NULL DEFAULT 0,
                name          TEXT NOT NULL DEFAULT '',
                description   TEXT NOT NULL DEFAULT '',
                price         REAL NOT NULL DEFAULT 0,
                image_url     TEXT NOT NULL DEFAULT '',
                available     INTEGER NOT NULL DEFAULT 1,
                category_id   TEXT,
                sort_order    INTEGER NOT NULL DEFAULT 0,
                created_at    TEXT NOT NULL DEFAULT '',
                updated_at    TEXT NOT NULL DEFAULT ''
            );

            -- How far the incremental sync (SyncOrders) has got: the newest change of the
            -- restaurant's orders it has been given, UTC. Keyed by the restaurant, though a
            -- file has held only its own restaurant since 2026-10-07 (HistoryLocation).
            CREATE TABLE IF NOT EXISTS order_sync_watermark (
                restaurant_id INTEGER NOT NULL PRIMARY KEY,
                synced_at     TEXT NOT NULL DEFAULT ''
            );

            -- Until 2026-10-07 there was one mark for the whole file, so a restaurant
            -- signed in to after another synced from where the OTHER had got to, and its
            -- own changes before that never came. Dropped rather than handed to a
            -- restaurant, since nothing says which one it was for: each restaurant's first
            -- sync after this asks for everything once, and finds it here already.
            DROP TABLE IF EXISTS last_sync_orders_time;

            -- WHAT THE SERVER NO LONGER HAS. The server keeps 90 days and deletes the rest
            -- (docs/resdesign_order_history.txt); from here on this file IS the restaurant's
            -- order history, so it has to carry what a receipt is made of as well as what a
            -- chart is. Everything below arrived with that change.

            -- The add-ons an order was actually charged, frozen as they were applied. A
            -- record, not a rule: /admin/price-addons says what the restaurant charges
            -- today, and only these can explain a total that was paid last year.
            CREATE TABLE IF NOT EXISTS order_price_addons (
                id         BLOB NOT NULL PRIMARY KEY,
                order_id   BLOB NOT NULL,
                name       TEXT NOT NULL DEFAULT '',
                amount     REAL NOT NULL DEFAULT 0,   -- dollars, like orders.total
                sort_order INTEGER NOT NULL DEFAULT 0
            ) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS idx_addons_order_id ON order_price_addons(order_id);

            -- Each refund of an order (Order.refunds, 2026-11-10): how much went back to the
            -- card and when, which the Orders list and the order page list under Refunded.
            -- Past the server's 90 days only this file can still say them. Replaced whole
            -- with its order on every sync of it.
            CREATE TABLE IF NOT EXISTS order_refunds (
                order_id   BLOB NOT NULL,
                amount     REAL NOT NULL DEFAULT 0,   -- dollars, like orders.refunded
                created_at TEXT NOT NULL DEFAULT ''   -- UTC, like orders.created_at
            );
            CREATE INDEX IF NOT EXISTS idx_refunds_order_id ON order_refunds(order_id);

            -- Served dishes. No foreign key to orders, exactly as on the server: a row
            -- outlives the order it describes, and the two are purged on their own clocks.
            CREATE TABLE IF NOT EXISTS served_history (
                id              BLOB NOT NULL PRIMARY KEY,
                restaurant_id   INTEGER NOT NULL DEFAULT 0,
                staff_name      TEXT NOT NULL DEFAULT '',
                order_id        BLOB NOT NULL DEFAULT '',
                order_item_id   BLOB NOT NULL DEFAULT '',
                order_item_name TEXT NOT NULL DEFAULT '',
                table_name      TEXT NOT NULL DEFAULT '',
                chef_name       TEXT NOT NULL DEFAULT '',
                served_at       TEXT NOT NULL DEFAULT ''
            ) WITHOUT ROWID;
            CREATE INDEX IF NOT EXISTS idx_served_recent ON served_history(restaurant_id, served_at);

            -- The restaurant's receipt layout, as the server last sent it. A receipt for an
            -- order the server has forgotten is rendered here, and rendering it in some
            -- default layout would make an old receipt disagree with a new one.
            CREATE TABLE IF NOT EXISTS receipt_format (
                restaurant_id INTEGER NOT NULL PRIMARY KEY,
                json          TEXT NOT NULL DEFAULT '',
                cached_at     TEXT NOT NULL DEFAULT ''
            );
            """;
        // The whole batch runs as one ExecuteNonQuery; the DROP of last_sync_orders_time inside it
        // runs on every open and does nothing once that table is gone.
        cmd.ExecuteNonQuery();

        // Columns added after first release: databases created earlier lack them.
        AddColumnIfMissing(conn, "orders", "tip", "REAL NOT NULL DEFAULT 0");
        AddColumnIfMissing(conn, "orders", "currency", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "orders", "order_type", "TEXT NOT NULL DEFAULT ''");
        // Each call is a no-op when the column already exists, so this sequence runs safely on
        // every open and only widens older files.
        AddColumnIfMissing(conn, "order_items", "notes", "TEXT NOT NULL DEFAULT ''");

        // Refunded money, stored apart from the order's total.
        AddColumnIfMissing(conn, "orders", "refunded", "REAL NOT NULL DEFAULT 0");

        // What the order still cost once refunds were taken out, as the server
        // computed it.
        if (AddColumnIfMissing(conn, "orders", "paid_amount", "REAL NOT NULL DEFAULT 0"))
        {
            // A database older than this column fills it from what is already
            // stored, and empties the watermarks so the next sync passes back over
            // every order.
            FillPaidAmounts(conn);
        }

        // The marked-paid flag and its time arrive with the orders' own
        // updated_at, so the next incremental sync carries them like every other change.
        AddColumnIfMissing(conn, "orders", "marked_paid", "INTEGER NOT NULL DEFAULT 0");
        // paid_at defaults to '', which ReadOrder turns into a null paid_at.
        AddColumnIfMissing(conn, "orders", "paid_at", "TEXT NOT NULL DEFAULT ''");

        // Runs last because the conversion rebuilds each table from its current column list, so
        // the columns added above are carried into the rebuilt tables. A fresh file, created with
        // blob ids and WITHOUT ROWID, returns from it at once.
        StoreIdsAsBytes(conn);
    }

    /// <summary>
    /// Changes the form stored ids are kept in, once: the 36 characters of their
    /// text become 16 bytes, and each table keyed by an id becomes WITHOUT ROWID.
    /// Tables already converted are left alone, so every later call returns at once.
    /// A failure rolls the conversion back and leaves the file as it was.
    /// </summary>
    private static void StoreIdsAsBytes(SqliteConnection conn)
    {
        // A table needs converting when its first listed id column is still declared TEXT or it
        // still has a rowid. order_refunds is not in IdColumns, so it keeps its rowid, which
        // LoadDetail uses to order refunds stored at the same second.
        var pending = IdColumns.Where(t =>
            DeclaredType(conn, t.Table, t.Ids[0]) is "TEXT" || !IsWithoutRowid(conn, t.Table)).ToList();
        if (pending.Count == 0) return;

        // Created on the connection this runs against alone.
        try
        {
            // id_bytes is registered on this connection only, for the INSERT ... SELECT below:
            // strings pass through IdToDb, while values already stored as blobs and NULLs come
            // back as they are.
            conn.CreateFunction("id_bytes", (object? v) => v is string s ? IdToDb(s) : v, isDeterministic: true);
            // Every table's rebuild shares this one transaction. If any step throws, the using
            // disposes it uncommitted, which rolls back every table, before the catch wraps the
            // exception.
            using var tx = conn.BeginTransaction();
            foreach (var (table, ids) in pending)
            {
                // The table's CREATE statement, its indexes and its column names are all read
                // before anything changes, because the DROP below removes the indexes with the
                // table. Index entries with no sql text, which SQLite creates itself for keys, are
                // excluded because they cannot be replayed.
                var ddl = Strings(conn, tx,
                    "SELECT sql FROM sqlite_master WHERE type='table' AND name=$t", table).Single();
                var indexes = Strings(conn, tx,
                    "SELECT sql FROM sqlite_master WHERE type='index' AND tbl_name=$t AND sql IS NOT NULL", table);
                var columns = Strings(conn, tx, "SELECT name FROM pragma_table_info($t)", table);

                // The table as it was defined, with each id column in a shape that
                // holds bytes and without ROWID. Altering the column in place cannot
                // do this, so the table is rebuilt and copied.
                var createNew = Regex.Replace(ddl, @"^CREATE TABLE\s+""?" + table + @"""?",
                    $"CREATE TABLE {table}_bytes");
                // The \b keeps a name from matching inside a longer one: for the column "id", the
                // text "order_item_id TEXT" does not match, since '_' and 'i' are both word
                // characters, while "id   TEXT" becomes "id   BLOB" with its spacing kept through
                // $1.
                foreach (var id in ids)
                    createNew = Regex.Replace(createNew, $@"\b{id}(\s+)TEXT\b", id + "$1BLOB");
                // Appended only when missing, so a table that already had the clause and lacked
                // only the BLOB types does not get it twice.
                if (!EndsWithoutRowid(createNew)) createNew = createNew.TrimEnd() + " WITHOUT ROWID";

                // Columns are copied by name rather than by position, with the id columns wrapped
                // in id_bytes; for order_items the source list reads "id_bytes(id),
                // id_bytes(order_id), name, ...".
                var target = string.Join(", ", columns);
                var source = string.Join(", ", columns.Select(c => ids.Contains(c) ? $"id_bytes({c})" : c));

                // Create the copy, fill it, drop the original, then give the copy the original
                // name. The indexes are recreated after the rename because their statements name
                // the table, which only exists again under that name at that point.
                Exec(conn, tx, createNew);
                Exec(conn, tx, $"INSERT INTO {table}_bytes ({target}) SELECT {source} FROM {table}");
                Exec(conn, tx, $"DROP TABLE {table}");
                Exec(conn, tx, $"ALTER TABLE {table}_bytes RENAME TO {table}");

                // DROP TABLE removed the old table's indexes; recreate them.
                foreach (var s in indexes) Exec(conn, tx, s);
            }
            // Committed only after every pending table has been rebuilt, so the file never holds
            // some tables converted and others not.
            tx.Commit();
        }
        catch (Exception ex)
        {
            // The original exception is kept as the inner one, and the error propagates out of
            // Initialize to its caller.
            throw new InvalidOperationException(
                "The order history on this computer could not be converted to its new format, "
                + $"so it was left exactly as it was: {ex.Message}", ex);
        }

        // Outside the transaction: VACUUM cannot run inside one.
        try { Exec(conn, null, "VACUUM"); }
        catch { /* it is an optimisation: the file is complete and correct without it */ }
    }

    /// <summary>
    /// Reads the table's stored CREATE statement; a table that does not exist yields "" and so
    /// counts as having a rowid.
    /// </summary>
    private static bool IsWithoutRowid(SqliteConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name=$t";
        cmd.Parameters.AddWithValue("$t", table);
        return EndsWithoutRowid(cmd.ExecuteScalar() as string ?? "");
    }

    /// <summary>
    /// Matches the clause only at the very end, after the closing parenthesis, ignoring case,
    /// spacing and a trailing semicolon, so the words appearing earlier in the statement do not
    /// count.
    /// </summary>
    private static bool EndsWithoutRowid(string createSql) =>
        Regex.IsMatch(createSql, @"\)\s*WITHOUT\s+ROWID\s*;?\s*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns the declared type upper-cased, or "" when the column does not exist; a column
    /// declared "text" reads as "TEXT".
    /// </summary>
    private static string DeclaredType(SqliteConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT type FROM pragma_table_info($t) WHERE name=$c";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$c", column);
        return (cmd.ExecuteScalar() as string ?? "").ToUpperInvariant();
    }

    /// <summary>
    /// Runs a query enlisted in the conversion's transaction, with the table bound as $t, and
    /// returns its first column as strings. Microsoft.Data.Sqlite rejects a command on a connection
    /// with a pending transaction unless the command carries that transaction, hence the
    /// assignment.
    /// </summary>
    private static List<string> Strings(SqliteConnection conn, SqliteTransaction tx, string sql, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$t", table);
        var list = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Same enlistment as Strings. A null transaction is passed for VACUUM, which SQLite refuses to
    /// run inside one.
    /// </summary>
    private static void Exec(SqliteConnection conn, SqliteTransaction? tx, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Forgets the open file and closes every pooled connection to it.
    /// </summary>
    public static void Close()
    {
        // Emptying _connStr makes every data method return early, and RestaurantId 0 makes the
        // checks in a sync still in flight reject what it brings back.
        _connStr = "";
        DatabasePath = "";
        RestaurantId = 0;
        RestaurantUrl = "";
        // ClearAllPools closes the pooled connections of every connection string in the process,
        // not only this file's.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Drops the pooled connections WITHOUT forgetting which file they had open.
    /// </summary>
    public static void CloseConnections() => SqliteConnection.ClearAllPools();

    /// <summary>
    /// The turn a sync takes: true at most once a minute per restaurant, and the
    /// turn is taken the MOMENT it is granted, not when the sync has finished.
    /// </summary>
    private static bool TakeSyncTurn(Dictionary<long, DateTime> lastUtc, long restaurantId)
    {
        // The check and the mark happen under one lock, so two callers racing for the same
        // restaurant cannot both be granted. A turn granted at t=0s refuses calls at t=40s and
        // grants one at t=60s, since only a gap strictly under MinSyncInterval refuses.
        lock (_syncThrottleLock)
        {
            var nowUtc = DateTime.UtcNow;
            if (lastUtc.TryGetValue(restaurantId, out var last) && nowUtc - last < MinSyncInterval) return false;
            lastUtc[restaurantId] = nowUtc;
            return true;
        }
    }

    /// <summary>
    /// Pulls orders changed since restaurantId's last sync and upserts them,
    /// without re-downloading the whole history. Skips the network when synced
    /// moments ago.
    /// </summary>
    public static Task SyncOrders(long restaurantId)
    {
        // Runs on a background thread, so no part of the sync runs on the
        // caller's (UI) thread.
        return Task.Run(() => SyncOrdersOffUiThread(restaurantId));
    }

    /// <summary>
    /// Guards first, then the throttle turn, then the saved watermark, then paging forward. The
    /// turn is spent even if the request then fails, so an attempt made while offline is not
    /// retried for another minute.
    /// </summary>
    private static async Task SyncOrdersOffUiThread(long restaurantId)
    {
        // The restaurant must be the one the file was opened for, so a sync requested for a
        // restaurant that is no longer open does nothing, and it does not take a turn.
        if (string.IsNullOrEmpty(_connStr) || restaurantId <= 0 || restaurantId != RestaurantId) return;
        if (!TakeSyncTurn(_lastSyncUtc, restaurantId)) return;

        DateTime lastUtc = DateTime.MinValue;      // the orders' own updated_at, NEVER a clock read
        using (var conn = new SqliteConnection(_connStr))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT synced_at FROM order_sync_watermark WHERE restaurant_id = @rid";
            cmd.Parameters.AddWithValue("@rid", restaurantId);
            // The watermark is written by SetLastSync as UTC text and parsed back with ParseUtc; a
            // value that does not parse comes back as DateTime.MinValue and so counts as never
            // synced.
            if (cmd.ExecuteScalar() is string s && s != "") lastUtc = ParseUtc(s);
        }
        // With a watermark of 12:00:00, since becomes 11:58:00; orders fetched a second time are
        // harmless because UpsertOrders overwrites by order_id.
        var since = lastUtc == DateTime.MinValue
            ? DateTime.UtcNow.AddYears(-10)         // never synced: everything there is
            : lastUtc.AddMinutes(-2);               // small overlap: the clock apart, and ties

        // One restaurant's orders, a page at a time.
        string? after = null;
        // At most 100 pages of 500 orders, 50,000 orders per sync; anything beyond waits for a
        // later turn, which resumes from the saved watermark.
        for (int page = 0; page < OrderSyncMaxPages; page++)
        {
            List<Order> orders;
            try
            {
                // after is null on the first page and afterwards the id of the previous page's
                // last order, passed along with since.
                orders = await ApiService.GetOrdersSince(since, after, limit: OrderSyncPage)
                    .ConfigureAwait(false);
            }
            catch { return; }                       // offline: what this machine has, stands
            if (orders == null || orders.Count == 0) return;    // nothing changed: the file stands
            // One foreign order rejects the whole page, and because this return comes before
            // SetLastSync, the watermark stays where it was.
            if (orders.Any(o => o.restaurant_id != restaurantId))
            {
                // Not this restaurant's orders: none of the answer goes into the file.
                return;
            }
            // UpsertOrders filters against RestaurantId again, which Initialize or Close may have
            // changed while the request was awaited.
            UpsertOrders(orders);
            // The watermark advances after each stored page to that page's newest updated_at, so
            // an interrupted sync restarts from the last page written rather than from the
            // beginning.
            SetLastSync(restaurantId, orders.Max(o => o.updated_at.ToUniversalTime()));
            // A full page may still be the last one; the next request then returns nothing and the
            // empty-result check ends the loop.
            if (orders.Count < OrderSyncPage) return;   // a short page is the last page

            // The next page continues at this one's last row: its time, and its id
            // for a tie.
            var tail = orders[^1];
            var tailAt = tail.updated_at.ToUniversalTime();
            // Stops when the cursor would not move forward: a last row with the same time and id
            // as the current cursor would request the same page again until the page cap, and an
            // earlier time would move it backwards.
            if (tailAt < since || (tailAt == since && tail.order_id == after)) return;
            since = tailAt;
            after = tail.order_id;
        }
    }

    /// <summary>
    /// Pulls served-dish rows newer than restaurantId's newest stored one and upserts
    /// them; once a minute per restaurant at most, like SyncOrders. Tied to the
    /// file's own restaurant like SyncOrders.
    /// </summary>
    public static Task SyncServed(long restaurantId) => Task.Run(() => SyncServedOffUiThread(restaurantId));

    /// <summary>
    /// Same shape as the order sync but with no watermark table: the newest served_at already
    /// stored, less ten minutes, is the starting point. Rows fetched again are ignored by the ON
    /// CONFLICT DO NOTHING in UpsertServedHistory.
    /// </summary>
    private static async Task SyncServedOffUiThread(long restaurantId)
    {
        if (string.IsNullOrEmpty(_connStr) || restaurantId <= 0 || restaurantId != RestaurantId) return;
        if (!TakeSyncTurn(_lastServedSyncUtc, restaurantId)) return;

        DateTime since = NewestServedAt(restaurantId) is { } newest ? newest.AddMinutes(-10) : DateTime.UtcNow.AddYears(-10);    // never synced: everything there is
        for (int page = 0; page < ServedSyncMaxPages; page++)
        {
            List<ServedRow> rows;
            // A failed request ends this sync with what earlier pages already stored, and the turn
            // stays spent.
            try { rows = await ApiService.GetServedHistorySince(since, limit: ServedSyncPage).ConfigureAwait(false); }
            catch { break; }
            if (rows == null || rows.Count == 0) return;   // nothing newer than what we hold
            // Rows of another restaurant are skipped one by one inside UpsertServedHistory,
            // instead of rejecting the whole page as the order sync does.
            UpsertServedHistory(rows);
            if (rows.Count < ServedSyncPage) return;
            // The next page starts after the newest row of this one, or paging
            // keeps re-fetching it and ends only at the cap.
            var newestServed = rows.Max(r => r.served_at.ToUniversalTime());
            // A full page whose newest row is 10:05:00 makes since 10:05:00 for the next request;
            // rows of that exact second that come back again change nothing.
            if (newestServed <= since) return;
            since = newestServed;
        }
    }

    /// <summary>
    /// MAX over text gives the latest time because UpsertServedHistory writes served_at as UTC
    /// "yyyy-MM-dd HH:mm:ss", which sorts in time order. With no rows MAX gives NULL, which is not
    /// a string, so null is returned.
    /// </summary>
    private static DateTime? NewestServedAt(long restaurantId)
    {
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(served_at) FROM served_history WHERE restaurant_id = @rid";
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        return cmd.ExecuteScalar() is string s ? ParseUtc(s) : null;
    }

    /// <summary>
    /// Writes a batch of orders with their items, add-ons and refunds in one transaction, so a
    /// failure leaves none of the batch stored. Orders of other restaurants are dropped first, and
    /// when none remain no connection is opened.
    /// </summary>
    public static void UpsertOrders(IEnumerable<Order> orders)
    {
        if (string.IsNullOrEmpty(_connStr)) return;
        // The file's own restaurant only: an order of any other restaurant must
        // never land in this database.
        var mine = orders.Where(o => o.restaurant_id == RestaurantId).ToList();
        if (mine.Count == 0) return;

        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var tx = conn.BeginTransaction();
        foreach (var o in mine)
        {
            // One upsert per order, keyed by order_id; the statement decides column by column
            // whether the incoming value replaces the stored one.
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO orders (order_id, restaurant_id, table_id, customer_name, table_name, order_type, order_number,
                                        status, payment_status, marked_paid, paid_at, total, tip, paid_amount, refunded, currency, notes, created_at, updated_at)
                    VALUES (@order_id, @restaurant_id, @table_id, @customer_name, @table_name, @order_type, @order_number,
                            @status, @payment_status, @marked_paid, @paid_at, @total, @tip, @paid_amount, @refunded, @currency, @notes, @created_at, @updated_at)
                    ON CONFLICT(order_id) DO UPDATE SET
                        restaurant_id  = excluded.restaurant_id,
                        table_id       = excluded.table_id,
                        customer_name  = excluded.customer_name,
                        table_name     = excluded.table_name,
                        -- Like the currency below: a server from before order_type sends none, and
                        -- must not blank one a newer server already said.
                        order_type     = CASE WHEN excluded.order_type = '' THEN orders.order_type ELSE excluded.order_type END,
                        order_number   = excluded.order_number,
                        status         = excluded.status,
                        payment_status = excluded.payment_status,
                        -- Once marked, kept: a paid order never becomes unpaid, and a server from
                        -- before marked_paid sends none — which must not blank what a newer one said.
                        marked_paid    = MAX(orders.marked_paid, excluded.marked_paid),
                        -- Paid once, and kept the same way: a server from before paid_at sends
                        -- none, which must not blank the time a newer one said.
                        paid_at        = CASE WHEN excluded.paid_at = '' THEN orders.paid_at ELSE excluded.paid_at END,
                        total          = excluded.total,
                        tip            = excluded.tip,
                        paid_amount    = excluded.paid_amount,
                        refunded       = excluded.refunded,
                        -- The currency is set ONCE and then kept: an order is priced in the currency
                        -- it was taken in, and this write carries the restaurant's currency TODAY.
                        -- It used to overwrite, so after a currency change every re-sync and every
                        -- repair relabelled the orders it touched, and their receipts printed
                        -- in the new currency. A row written before this column existed has '' and
                        -- takes the first currency a write knows.
                        currency       = CASE WHEN orders.currency <> '' THEN orders.currency ELSE excluded.currency END,
                        notes          = excluded.notes,
                        created_at     = excluded.created_at,
                        updated_at     = excluded.updated_at;
                    """;
                // The id goes through IdToDb so it equals the blob already stored for this order;
                // the conflict clause then updates that row instead of a second row being inserted
                // beside it.
                cmd.Parameters.AddWithValue("@order_id", IdToDb(o.order_id));
                cmd.Parameters.AddWithValue("@restaurant_id", o.restaurant_id);
                cmd.Parameters.AddWithValue("@table_id", IdToDb(o.table_id));
                cmd.Parameters.AddWithValue("@customer_name", o.customer_name ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@table_name", o.table_name);
                cmd.Parameters.AddWithValue("@order_type", o.order_type ?? "");
                cmd.Parameters.AddWithValue("@order_number", o.order_number ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@status", o.status);
                cmd.Parameters.AddWithValue("@payment_status", o.payment_status);
                cmd.Parameters.AddWithValue("@marked_paid", o.marked_paid ? 1 : 0);
                // A missing paid_at is written as '', so the CASE in the statement keeps the
                // stored time.
                cmd.Parameters.AddWithValue("@paid_at", o.paid_at is { } at ? at.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : "");
                // Amounts arrive in cents and are stored as dollars: 1250 becomes 12.5. ReadOrder
                // multiplies back by 100 and rounds.
                cmd.Parameters.AddWithValue("@total", o.total / 100.0);
                cmd.Parameters.AddWithValue("@tip", o.tip / 100.0);
                cmd.Parameters.AddWithValue("@paid_amount", o.paid_amount / 100.0);
                cmd.Parameters.AddWithValue("@refunded", o.refunded / 100.0);
                // The currency bound is whatever CurrencyUtil reports at the moment of writing,
                // not a value carried by the order.
                cmd.Parameters.AddWithValue("@currency", CurrencyUtil.Current ?? "");
                cmd.Parameters.AddWithValue("@notes", o.notes);
                // Timestamps are converted to UTC and written with InvariantCulture in one fixed
                // pattern, so they compare as text in time order; the range queries and MIN and
                // MAX in this class depend on that.
                cmd.Parameters.AddWithValue("@created_at", o.created_at.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@updated_at", o.updated_at.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            }

            // Replace this order's items on every sync.
            using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = "DELETE FROM order_items WHERE order_id = @oid";
                // The delete and the inserts that follow share the batch transaction, so another
                // connection sees either the old items or the new ones.
                del.Parameters.AddWithValue("@oid", IdToDb(o.order_id));
                del.ExecuteNonQuery();
            }
            // A null items list inserts nothing, so after the delete the order is stored with no
            // items.
            foreach (var it in o.items ?? new List<OrderItem>())
            {
                if (string.IsNullOrEmpty(it.id)) continue; // can't key without an id
                using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = """
                    INSERT INTO order_items (id, order_id, name, price, quantity, qty_cancelled, notes)
                    VALUES (@id, @oid, @name, @price, @qty, @qc, @notes);
                    """;
                ins.Parameters.AddWithValue("@id", IdToDb(it.id));
                ins.Parameters.AddWithValue("@oid", IdToDb(o.order_id));
                ins.Parameters.AddWithValue("@name", it.name);
                // Item prices are cents divided by 100, like the order's amounts; LoadDetail
                // multiplies them back by 100.
                ins.Parameters.AddWithValue("@price", it.price / 100.0);
                ins.Parameters.AddWithValue("@qty", it.quantity);
                ins.Parameters.AddWithValue("@qc", it.qty_cancelled);
                ins.Parameters.AddWithValue("@notes", it.notes ?? "");
                ins.ExecuteNonQuery();
            }

            // Replace the add-ons too, when the order carries any.
            if (o.price_addons is { Count: > 0 })
            {
                using (var del = conn.CreateCommand())
                {
                    del.Transaction = tx;
                    del.CommandText = "DELETE FROM order_price_addons WHERE order_id = @oid";
                    del.Parameters.AddWithValue("@oid", IdToDb(o.order_id));
                    del.ExecuteNonQuery();
                }
                foreach (var addon in o.price_addons)
                {
                    using var ins = conn.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText = """
                        INSERT INTO order_price_addons (id, order_id, name, amount, sort_order)
                        VALUES (@id, @oid, @name, @amount, @sort)
                        ON CONFLICT(id) DO UPDATE SET
                            name       = excluded.name,
                            amount     = excluded.amount,
                            sort_order = excluded.sort_order;
                        """;
                    // An add-on without an id is keyed by the order id, a colon and its name. With
                    // a UUID-shaped order id that string is longer than 36 characters, so IdToDb
                    // stores it as text, and the same add-on gets the same key on every sync.
                    ins.Parameters.AddWithValue("@id", IdToDb(string.IsNullOrEmpty(addon.id) ? o.order_id + ":" + addon.name : addon.id));
                    ins.Parameters.AddWithValue("@oid", IdToDb(o.order_id));
                    ins.Parameters.AddWithValue("@name", addon.name);
                    ins.Parameters.AddWithValue("@amount", addon.amount_cents / 100.0);
                    ins.Parameters.AddWithValue("@sort", addon.sort_order);
                    ins.ExecuteNonQuery();
                }
            }

            // The refund history is replaced whole as well, and emptied when nothing
            // was refunded, so an order synced back to the unrefunded state does not
            // keep the rows it had.
            using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = "DELETE FROM order_refunds WHERE order_id = @oid";
                del.Parameters.AddWithValue("@oid", IdToDb(o.order_id));
                del.ExecuteNonQuery();
            }
            // Refund rows are written only when refunded is above zero, the same test LoadDetail
            // applies before reading them, so a refund list sent for an unrefunded order is not
            // stored.
            if (o.refunded > 0) foreach (var refund in o.refunds ?? new List<OrderRefund>())
            {
                using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT INTO order_refunds (order_id, amount, created_at) VALUES (@oid, @amount, @at);";
                ins.Parameters.AddWithValue("@oid", IdToDb(o.order_id));
                ins.Parameters.AddWithValue("@amount", refund.amount / 100.0);
                ins.Parameters.AddWithValue("@at", refund.created_at.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                ins.ExecuteNonQuery();
            }
        }
        // One commit for the whole batch; an exception before it disposes the transaction
        // uncommitted and rolls back every order of the batch.
        tx.Commit();
    }

    /// <summary>
    /// Keeps one watermark row per restaurant and writes it only for the file's current restaurant,
    /// in the same UTC text form as the orders' own timestamps.
    /// </summary>
    private static void SetLastSync(long restaurantId, DateTime maxUpdatedUtc)
    {
        if (string.IsNullOrEmpty(_connStr) || restaurantId != RestaurantId) return;
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO order_sync_watermark (restaurant_id, synced_at) VALUES (@rid, @t)
            ON CONFLICT(restaurant_id) DO UPDATE SET synced_at = excluded.synced_at;
            """;
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        cmd.Parameters.AddWithValue("@t", maxUpdatedUtc.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Orders created before `beforeUtc` (newest first), for scrolling back.
    /// `fromUtc`, when given, is the earliest creation time returned.
    /// </summary>
    public static List<Order> GetOrdersBefore(long restaurantId, DateTime beforeUtc, int limit, DateTime? fromUtc = null)
    {
        // The lower bound is added to the SQL only when fromUtc is given, and its parameter is
        // bound under the same test. Each returned order then gets its items, add-ons and refunds
        // from LoadDetail on this connection, one set of queries per order.
        var list = new List<Order>();
        if (string.IsNullOrEmpty(_connStr)) return list;

        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT order_id, restaurant_id, table_id, customer_name, table_name, order_number,
                   status, payment_status, total, tip, currency, notes, created_at, updated_at, order_type, paid_amount, refunded,
                   marked_paid, paid_at
            FROM orders
            WHERE restaurant_id = @rid AND created_at < @before
            """ + (fromUtc != null ? " AND created_at >= @from" : "") + "\nORDER BY created_at DESC\nLIMIT @limit";
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        cmd.Parameters.AddWithValue("@before", beforeUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        if (fromUtc != null)
            cmd.Parameters.AddWithValue("@from", fromUtc.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@limit", limit);

        // The reader is disposed before LoadDetail runs its own queries on the same connection.
        using (var r = cmd.ExecuteReader())
            while (r.Read()) list.Add(ReadOrder(r));

        foreach (var o in list)
            LoadDetail(conn, o);

        return list;
    }

    /// <summary>
    /// The sort's grouping: an SQL expression giving each order its group, or,
    /// when the sort has none, the constant group every order falls in.
    /// </summary>
    private static (string? Where, int Constant) LocalGroup(string sort) => sort switch
    {
        "completed_first" => ("(status NOT IN ('completed','timeout'))", 0),
        "unpaid_first"=> ("(payment_status = 'paid')", 0),
        "paid_first"  => ("(payment_status <> 'paid')", 0),
        "unprinted_first" => (null, 0),
        "printed_first" => (null, 4),
        "oldest_first" or "newest_first" => (null, 0),
        _ => ("(status IN ('completed','timeout'))", 0),
    };

    private static string LocalRange(DateTime? fromUtc) =>
        "restaurant_id = @rid AND created_at < @before" + (fromUtc is null ? "" : " AND created_at >= @from");

    private static void BindRange(SqliteCommand cmd, long restaurantId, DateTime? fromUtc, DateTime beforeUtc)
    {
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        cmd.Parameters.AddWithValue("@before", beforeUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        if (fromUtc is not null) cmd.Parameters.AddWithValue("@from", fromUtc.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// How many orders fall in each sort group within the range.
    /// </summary>
    public static int[] CountOrderGroups(long restaurantId, DateTime? fromUtc, DateTime beforeUtc, string sort)
    {
        // The array's length comes from OrderSearch.GroupCount; a row whose group value falls
        // outside it is dropped instead of throwing.
        var counts = new int[OrderSearch.GroupCount(sort)];
        if (string.IsNullOrEmpty(_connStr)) return counts;
        // LocalGroup gives either a comparison, which SQLite evaluates to 1 when true and 0
        // otherwise, or a constant. With "unpaid_first", unpaid orders are group 0 and paid ones
        // group 1, so counts[0] holds the unpaid count.
        var (where, constant) = LocalGroup(sort);
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // For a sort with no grouping, the SELECT puts the constant itself in the group column, so
        // all orders in range land in that one group.
        cmd.CommandText = $"SELECT {where ?? constant.ToString(System.Globalization.CultureInfo.InvariantCulture)} AS g, COUNT(*) " +
            $"FROM orders WHERE {LocalRange(fromUtc)} GROUP BY g";
        BindRange(cmd, restaurantId, fromUtc, beforeUtc);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            int g = r.GetInt32(0);
            if (g >= 0 && g < counts.Length) counts[g] += r.GetInt32(1);
        }
        return counts;
    }

    /// <summary>
    /// The restaurant's orders between fromUtc and beforeUtc, in the chosen
    /// order, then limit/offset. order_id is the final tie-breaker.
    /// </summary>
    public static List<Order> GetOrdersSorted(long restaurantId, DateTime? fromUtc, DateTime beforeUtc, string sort, int limit, int offset)
    {
        var list = new List<Order>();
        if (string.IsNullOrEmpty(_connStr) || limit <= 0) return list;

        // The group value sorts first, ascending, so group 0 comes before group 1. Within a group,
        // creation time runs in the chosen direction and order_id, compared in its stored form,
        // breaks ties, so LIMIT/OFFSET pages over unchanged data neither repeat nor skip rows.
        var where = LocalGroup(sort).Where;
        // Only "oldest_first" sorts ascending; every other sort lists newest first.
        var dir = sort == "oldest_first" ? "ASC" : "DESC";
        var order = (where is null ? "" : where + ", ") + $"created_at {dir}, order_id {dir}";

        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            SELECT order_id, restaurant_id, table_id, customer_name, table_name, order_number,
                   status, payment_status, total, tip, currency, notes, created_at, updated_at, order_type, paid_amount, refunded,
                   marked_paid, paid_at
            FROM orders
            WHERE {LocalRange(fromUtc)}
            ORDER BY {order}
            LIMIT @limit OFFSET @offset
            """;
        BindRange(cmd, restaurantId, fromUtc, beforeUtc);
        cmd.Parameters.AddWithValue("@limit", limit);
        cmd.Parameters.AddWithValue("@offset", offset);
        using (var r = cmd.ExecuteReader())
            while (r.Read()) list.Add(ReadOrder(r));
        foreach (var o in list)
            LoadDetail(conn, o);
        return list;
    }

    /// <summary>
    /// Where a day's first order sits in the sorted list: its id, its group, its
    /// creation time, and how many rows come before it.
    /// </summary>
    public sealed record Located(string OrderId, int Group, DateTime CreatedUtc, int Position, bool OnDay);

    /// <summary>
    /// Finds the first order of the day between dayStartUtc and dayEndUtc in the
    /// chosen sort, and its position. When the day holds no order, the nearer of
    /// the orders just before and just after it stands in, with OnDay false.
    /// Null when the range holds no order at all.
    /// </summary>
    public static Located? LocateOrder(long restaurantId, DateTime? fromUtc, DateTime beforeUtc, string sort,
                              DateTime dayStartUtc, DateTime dayEndUtc)
    {
        // Builds the same group expression and ORDER BY as GetOrdersSorted, so the position
        // returned is the offset at which GetOrdersSorted, called with the same range and sort,
        // lists that order.
        if (string.IsNullOrEmpty(_connStr)) return null;
        var (where, constant) = LocalGroup(sort);
        var group = where ?? constant.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var oldestFirst = sort == "oldest_first";
        var dir = oldestFirst ? "ASC" : "DESC";
        var order = (where is null ? "" : where + ", ") + $"created_at {dir}, order_id {dir}";

        using var conn = new SqliteConnection(_connStr);
        conn.Open();

        // The day is half-open: an order created exactly at dayStartUtc belongs to it, one created
        // at dayEndUtc does not.
        var found = FirstRow(" AND created_at >= @ds AND created_at < @de", order,
            [("@ds", At(dayStartUtc)), ("@de", At(dayEndUtc))]);
        var onDay = found is not null;
        if (!onDay)
        {
            var last = FirstRow(" AND created_at < @ds", "created_at DESC, order_id DESC", [("@ds", At(dayStartUtc))]);
            var next = FirstRow(" AND created_at >= @de", "created_at ASC, order_id ASC", [("@de", At(dayEndUtc))]);
            // With orders on both sides, the nearer one wins and a tie goes to the earlier one:
            // the last order 3 hours before the day starts beats the next one 5 hours after it
            // ends. When only one side has an order, that one is used.
            found = (last, next) is ({ } l, { } n)
                ? (dayStartUtc - ParseUtc(l.CreatedUtc) <= ParseUtc(n.CreatedUtc) - dayEndUtc ? l : n)
                : last ?? next;
            if (found is null) return null;
        }

        // The id is kept in its raw stored form and bound as @id, so the tie-break compares it
        // with order_id exactly as the ORDER BY does.
        var (foundGroup, created, id, orderId) = found.Value;
        // Coming earlier in a newest-first list means being created later, hence > for that sort
        // and < for oldest_first.
        var cmp = oldestFirst ? "<" : ">";
        using var cmd = conn.CreateCommand();
        // Counts the rows ahead of the found one: those in a lower group, plus those in the same
        // group that come earlier by time, or that share its time with an id that comes earlier.
        cmd.CommandText = $"SELECT COUNT(*) FROM orders WHERE {LocalRange(fromUtc)} AND " +
                          $"(({group}) < @g OR (({group}) = @g AND (created_at {cmp} @c OR (created_at = @c AND order_id {cmp} @id))))";
        BindRange(cmd, restaurantId, fromUtc, beforeUtc);
        cmd.Parameters.AddWithValue("@g", foundGroup);
        cmd.Parameters.AddWithValue("@c", created);
        cmd.Parameters.AddWithValue("@id", id);
        var pos = Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        return new Located(orderId, foundGroup, ParseUtc(created), pos, onDay);

        // Formats the day bounds like the stored timestamps, so the text comparisons line up.
        static string At(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

        (int Group, string CreatedUtc, object Id, string OrderId)? FirstRow(string extra, string rowOrder, (string Key, string Value)[] bind)
        {
            // Shares the connection, range, group expression and bindings of LocateOrder; the
            // extra condition and its parameters narrow the range, and LIMIT 1 keeps the first row
            // in rowOrder.
            using var rowCmd = conn.CreateCommand();
            rowCmd.CommandText = $"SELECT {group} AS g, created_at, order_id FROM orders WHERE {LocalRange(fromUtc)}{extra} ORDER BY {rowOrder} LIMIT 1";
            BindRange(rowCmd, restaurantId, fromUtc, beforeUtc);
            foreach (var (k, v) in bind) rowCmd.Parameters.AddWithValue(k, v);
            using var r = rowCmd.ExecuteReader();
            if (!r.Read()) return null;
            return (r.GetInt32(0), r.GetString(1), r.GetValue(2), IdFromDb(r, 2) ?? "");
        }
    }

    /// <summary>
    /// The creation time of the restaurant's oldest order in the file, or null
    /// when it holds none.
    /// </summary>
    public static DateTime? OldestOrderAt(long restaurantId)
    {
        // MIN over the text column gives the earliest time because of the fixed stored format;
        // with no rows MIN gives NULL, which is not a string, so null is returned.
        if (string.IsNullOrEmpty(_connStr)) return null;
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT MIN(created_at) FROM orders WHERE restaurant_id = @rid";
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        return cmd.ExecuteScalar() is string s ? ParseUtc(s) : null;
    }

    /// <summary>
    /// Looks up one order by id across the whole file, with no restaurant filter, then fills in its
    /// items, add-ons and refunds and attaches its served dishes. Returns null when the id is not
    /// stored or no file is open.
    /// </summary>
    public static Order? GetOrder(string orderId)
    {
        if (string.IsNullOrEmpty(_connStr)) return null;

        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT order_id, restaurant_id, table_id, customer_name, table_name, order_number,
                   status, payment_status, total, tip, currency, notes, created_at, updated_at, order_type, paid_amount, refunded,
                   marked_paid, paid_at
            FROM orders WHERE order_id = @id
            """;
        // The id goes through IdToDb so it matches the stored blob; an id in any other shape is
        // looked up as text.
        cmd.Parameters.AddWithValue("@id", IdToDb(orderId));
        Order? order = null;
        using (var r = cmd.ExecuteReader())
            if (r.Read()) order = ReadOrder(r);
        if (order == null) return null;
        LoadDetail(conn, order);
        LoadServed(conn, order);
        return order;
    }

    /// <summary>Dishes this file knows were served for one order, attached to its items.</summary>
    private static void LoadServed(SqliteConnection conn, Order o)
    {
        // Served rows are grouped by item id, compared ignoring case like the other id maps in
        // this class.
        var servedByItem = new Dictionary<string, List<ServedDish>>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT order_item_id, staff_name, chef_name, served_at FROM served_history
                WHERE restaurant_id = @rid AND served_at >= @from AND served_at < @to AND order_id = @oid
                ORDER BY served_at ASC, id ASC
                """;
            // The window from created_at to ServedWithinDays later, together with the restaurant,
            // lets the (restaurant_id, served_at) index narrow the scan, since served_history has
            // no index on order_id; order_id then keeps only this order's rows.
            var from = o.created_at.ToUniversalTime();
            cmd.Parameters.AddWithValue("@rid", o.restaurant_id);
            cmd.Parameters.AddWithValue("@from", from.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@to", from.AddDays(ServedWithinDays).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@oid", IdToDb(o.order_id));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A row stored with an empty item id groups under "" and attaches to no item,
                // since UpsertOrders only stores items that have an id.
                if (!servedByItem.TryGetValue(IdFromDb(r, 0) ?? "", out var list)) servedByItem[IdFromDb(r, 0) ?? ""] = list = [];
                list.Add(new ServedDish { staff_name = r.GetString(1), chef_name = r.GetString(2), served_at = ParseUtc(r.GetString(3)) });
            }
        }
        // Items with no served rows keep whatever served list they already had; attached lists run
        // by served_at, then id.
        foreach (var item in o.items)
            if (servedByItem.TryGetValue(item.id, out var list)) item.served = list;
    }

    /// <summary>
    /// The restaurant's served rows, newest first, a page at a time.
    /// </summary>
    public static List<ServedRow> GetServedHistory(long restaurantId, int limit, int offset = 0)
    {
        // Offset paging, newest first; the restaurant filter and the served_at ordering follow the
        // columns of idx_served_recent.
        var list = new List<ServedRow>();
        if (string.IsNullOrEmpty(_connStr)) return list;

        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, restaurant_id, staff_name, order_id, order_item_id, order_item_name,
                   table_name, chef_name, served_at
            FROM served_history WHERE restaurant_id = @rid
            ORDER BY served_at DESC LIMIT @limit OFFSET @offset
            """;
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        cmd.Parameters.AddWithValue("@limit", limit);
        cmd.Parameters.AddWithValue("@offset", offset);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ServedRow
            {
                id = IdFromDb(r, 0) ?? "", restaurant_id = r.GetInt64(1), staff_name = r.GetString(2),
                order_id = IdFromDb(r, 3) ?? "", order_item_id = IdFromDb(r, 4) ?? "", order_item_name = r.GetString(5),
                table_name = r.GetString(6), chef_name = r.GetString(7), served_at = ParseUtc(r.GetString(8)),
            });
        return list;
    }

    /// <summary>The ids of every served row this file knows for one UTC day, one query.</summary>
    public static HashSet<string> KnownServedIds(long restaurantId, string day)
    {
        // day must be exactly "yyyy-MM-dd", or ParseExact throws FormatException; this happens
        // only after the open-file check. The bounds are that day's midnight and the next day's,
        // as stored text, half-open.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(_connStr)) return ids;

        // The day's bounds, computed here and passed as parameters.
        var start = DateTime.ParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id FROM served_history WHERE restaurant_id=@rid AND served_at >= @from AND served_at < @to";
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        cmd.Parameters.AddWithValue("@from", start.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@to", start.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(IdFromDb(r, 0) ?? "");
        return ids;
    }

    /// <summary>
    /// Inserts served rows and ignores any whose id is already stored, so the first copy of a row
    /// is kept and later copies change nothing. Rows without an id or of another restaurant are
    /// skipped, and the whole batch shares one transaction.
    /// </summary>
    public static void UpsertServedHistory(IEnumerable<ServedRow> rows)
    {
        if (string.IsNullOrEmpty(_connStr)) return;

        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var tx = conn.BeginTransaction();
        foreach (var r in rows)
        {
            if (string.IsNullOrEmpty(r.id) || r.restaurant_id != RestaurantId) continue;
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO served_history (id, restaurant_id, staff_name, order_id, order_item_id,
                                            order_item_name, table_name, chef_name, served_at)
                VALUES (@id, @rid, @staff, @oid, @item_id, @item_name, @table, @chef, @at)
                ON CONFLICT(id) DO NOTHING;
                """;
            // order_id and order_item_id pass through IdToDb too; an empty one is stored as ''
            // text, the same as the columns' default.
            cmd.Parameters.AddWithValue("@id", IdToDb(r.id));
            cmd.Parameters.AddWithValue("@rid", r.restaurant_id);
            cmd.Parameters.AddWithValue("@staff", r.staff_name);
            cmd.Parameters.AddWithValue("@oid", IdToDb(r.order_id));
            cmd.Parameters.AddWithValue("@item_id", IdToDb(r.order_item_id));
            cmd.Parameters.AddWithValue("@item_name", r.order_item_name);
            cmd.Parameters.AddWithValue("@table", r.table_name);
            cmd.Parameters.AddWithValue("@chef", r.chef_name);
            cmd.Parameters.AddWithValue("@at", r.served_at.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Per UTC day, the count of the restaurant's orders and the XOR of a CRC-32
    /// over each row's id and updated_at, so two copies of a day can be compared
    /// without sending the rows.
    /// </summary>
    public static Dictionary<string, (long Count, uint Checksum)> DayChecksums(long restaurantId, DateTime fromUtc)
    {
        // Per UTC day of created_at, a count and the XOR of one CRC-32 per order. XOR does not
        // depend on row order, so the same set of orders gives the same checksum however the rows
        // were read.
        var days = new Dictionary<string, (long Count, uint Checksum)>();
        if (string.IsNullOrEmpty(_connStr)) return days;

        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT substr(created_at, 1, 10) AS day, order_id, updated_at
            FROM orders WHERE restaurant_id = @rid AND created_at >= @from
            """;
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        // Only the date part of fromUtc is used: 14:30 UTC becomes 00:00:00 of that day, so the
        // first day is always counted whole.
        cmd.Parameters.AddWithValue("@from", fromUtc.ToUniversalTime().ToString("yyyy-MM-dd 00:00:00", System.Globalization.CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var day = r.GetString(0);
            // The key is the id as lower-case hex without dashes, a '|', then updated_at exactly
            // as stored. A changed updated_at or a missing or extra order therefore changes the
            // day's count or, barring a CRC collision, its checksum.
            var key = ((IdFromDb(r, 1) ?? "").Replace("-", "").ToLowerInvariant()) + "|" + r.GetString(2);
            var v = days.TryGetValue(day, out var a) ? a : (Count: 0L, Checksum: 0u);
            days[day] = (v.Count + 1, v.Checksum ^ Crc32(key));
        }
        return days;
    }

    /// <summary>
    /// The same per-day count and checksum over the served rows' ids.
    /// </summary>
    public static Dictionary<string, (long Count, uint Checksum)> ServedDayChecksums(long restaurantId, DateTime fromUtc)
    {
        // Same scheme as DayChecksums, but keyed by the day of served_at and the served row's id
        // alone, so a row's other columns do not enter the checksum.
        var days = new Dictionary<string, (long Count, uint Checksum)>();
        if (string.IsNullOrEmpty(_connStr)) return days;

        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT substr(served_at, 1, 10) AS day, id
            FROM served_history WHERE restaurant_id = @rid AND served_at >= @from
            """;
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        cmd.Parameters.AddWithValue("@from", fromUtc.ToUniversalTime().ToString("yyyy-MM-dd 00:00:00", System.Globalization.CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var day = r.GetString(0);
            var key = (IdFromDb(r, 1) ?? "").Replace("-", "").ToLowerInvariant();
            var v = days.TryGetValue(day, out var a) ? a : (Count: 0L, Checksum: 0u);
            days[day] = (v.Count + 1, v.Checksum ^ Crc32(key));
        }
        return days;
    }

    /// <summary>Per-order identity of one UTC day: updated_at, total in cents and status.</summary>
    public static Dictionary<string, (string UpdatedAt, long Cents, string Status)> DayRows(long restaurantId, string day)
    {
        // Keys are ids compared ignoring case, and the day is matched on the first ten characters
        // of created_at, the stored UTC date. Totals are rounded back to cents: 12.5 becomes 1250.
        var rows = new Dictionary<string, (string, long, string)>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(_connStr)) return rows;

        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT order_id, updated_at, total, status FROM orders
            WHERE restaurant_id = @rid AND substr(created_at, 1, 10) = @day
            """;
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        cmd.Parameters.AddWithValue("@day", day);
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows[IdFromDb(r, 0) ?? ""] = (r.GetString(1), (long)System.Math.Round(r.GetDouble(2) * 100d), r.GetString(3));
        return rows;
    }

    /// <summary>Menu item names for the Statistics page's item picker.</summary>
    public static List<string> GetMenuItemNames(long restaurantId)
    {
        // Names come from the items of stored orders, not from menu_items, so only dishes that
        // were ordered at least once appear, sorted and each once.
        if (string.IsNullOrEmpty(_connStr)) return [];
        var names = new List<string>();
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT DISTINCT oi.name FROM order_items oi JOIN orders o ON o.order_id = oi.order_id
            WHERE o.restaurant_id = @rid AND oi.name != '' ORDER BY oi.name ASC
            """;
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) names.Add(r.GetString(0));
        return names;
    }

    // Statistics are grouped by the restaurant's own calendar: restaurant_week,
    // restaurant_month and restaurant_year turn each stored UTC created_at into
    // the restaurant's local day (TimeZoneUtil.Zone) before bucketing it.

    public static List<StatBar> GetOverallStats(long restaurantId, string period, string metric)
    {
        // Buckets are built with the restaurant calendar functions, so AddRestaurantCalendar must
        // register them on this connection before the query runs.
        if (string.IsNullOrEmpty(_connStr)) return [];
        PeriodParts(period, "", out var groupBy, out var labelSel);
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        AddRestaurantCalendar(conn);
        using var cmd = conn.CreateCommand();
        // cnt adds 1 for each order whose status is not cancelled, since each comparison yields 0
        // or 1; rev sums the dollar total of every paid order, and the two filters are applied
        // independently.
        cmd.CommandText = $"SELECT {groupBy} AS k, {labelSel} AS lbl, " +
            $"COALESCE(SUM(status <> 'cancelled'),0) AS cnt, " +
            $"COALESCE(SUM(CASE WHEN payment_status = 'paid' THEN total ELSE 0 END),0) AS rev " +
            $"FROM orders WHERE restaurant_id = @rid GROUP BY {groupBy} ORDER BY k ASC";
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        return ToStatBars(ReadRows(cmd), period, metric);
    }

    /// <summary>
    /// Bars for one dish: cnt is the number of distinct non-cancelled orders with at least one
    /// uncancelled unit of it, and rev sums price times uncancelled quantity over the paid ones.
    /// Price 4.5 with quantity 3 and 1 cancelled adds 9.0.
    /// </summary>
    public static List<StatBar> GetMenuItemStats(long restaurantId, string itemName, string period, string metric)
    {
        if (string.IsNullOrEmpty(_connStr)) return [];
        PeriodParts(period, "o", out var groupBy, out var labelSel);
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        AddRestaurantCalendar(conn);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {groupBy} AS k, {labelSel} AS lbl, " +
            $"COUNT(DISTINCT o.order_id) AS cnt, " +
            $"COALESCE(SUM(CASE WHEN o.payment_status = 'paid' " +
            $"THEN oi.price * (oi.quantity - oi.qty_cancelled) ELSE 0 END), 0) AS rev " +
            $"FROM order_items oi JOIN orders o ON o.order_id = oi.order_id " +
            $"WHERE oi.name = @name AND o.restaurant_id = @rid " +
            $"AND o.status <> 'cancelled' AND oi.quantity > oi.qty_cancelled " +
            $"GROUP BY {groupBy} ORDER BY k ASC";
        cmd.Parameters.AddWithValue("@name", itemName);
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        return ToStatBars(ReadRows(cmd), period, metric);
    }

    /// <summary>
    /// tbl qualifies created_at for the joined query, giving "o.created_at"; any period other than
    /// week or month groups by year.
    /// </summary>
    private static void PeriodParts(string period, string tbl, out string groupBy, out string labelSel)
    {
        var c = string.IsNullOrEmpty(tbl) ? "" : tbl + ".";
        groupBy = period switch
        {
            "week" => "restaurant_week(" + c + "created_at)",
            "month" => "restaurant_month(" + c + "created_at)",
            _ => "restaurant_year(" + c + "created_at)",
        };
        // The bucket IS the ISO date of the bucket's Monday / month / year, so
        // the grouped value serves as the label too.
        labelSel = groupBy;
    }

    /// <summary>
    /// The functions exist only on the connection they are added to, so each statistics query
    /// registers them again on its own new connection. The zone is read once here, and each
    /// function maps a stored UTC time to the restaurant's local day.
    /// </summary>
    private static void AddRestaurantCalendar(SqliteConnection conn)
    {
        var zone = TimeZoneUtil.Zone;
        // Weeks start on the local Monday: (DayOfWeek + 6) % 7 counts the days since Monday, so a
        // Wednesday (3) steps back 2 days and a Sunday (0) steps back 6.
        conn.CreateFunction("restaurant_week", (string? raw) =>
            RestaurantDay(raw, zone) is { } d
                ? d.AddDays(-(((int)d.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                : null, isDeterministic: true);
        // Months and years come out as "yyyy-MM" and "yyyy" text, which sort in time order under
        // ORDER BY k.
        conn.CreateFunction("restaurant_month", (string? raw) =>
            RestaurantDay(raw, zone) is { } d ? d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) : null, isDeterministic: true);
        conn.CreateFunction("restaurant_year", (string? raw) =>
            RestaurantDay(raw, zone) is { } d ? d.ToString("yyyy", System.Globalization.CultureInfo.InvariantCulture) : null, isDeterministic: true);
    }

    /// <summary>
    /// The restaurant calendar day of one stored UTC timestamp. Text that does
    /// not parse yields NULL, never a thrown exception.
    /// </summary>
    private static DateTime? RestaurantDay(string? raw, TimeZoneInfo zone)
    {
        // Empty text and text ParseUtc cannot read both give null, which the SQL function returns
        // as NULL and ReadRows turns into "".
        if (string.IsNullOrEmpty(raw)) return null;
        var utc = ParseUtc(raw);
        if (utc == DateTime.MinValue) return null;
        return TimeZoneInfo.ConvertTimeFromUtc(utc, zone).Date;
    }

    /// <summary>
    /// A NULL in any column becomes "" or 0, e.g. the bucket of orders whose created_at could not
    /// be read.
    /// </summary>
    private static List<(string Key, string Label, long Cnt, double Rev)> ReadRows(SqliteCommand cmd)
    {
        var rows = new List<(string, string, long, double)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add((r.IsDBNull(0) ? "" : r.GetString(0),
                      r.IsDBNull(1) ? "" : r.GetString(1),
                      r.IsDBNull(2) ? 0L : r.GetInt64(2),
                      r.IsDBNull(3) ? 0.0 : r.GetDouble(3)));
        return rows;
    }

    /// <summary>
    /// One row per restaurant, overwritten on each save; an empty json or another restaurant's
    /// layout is not stored. cached_at is the machine clock's UTC time at the save.
    /// </summary>
    public static void SaveReceiptFormat(long restaurantId, string json)
    {
        if (string.IsNullOrEmpty(_connStr) || string.IsNullOrEmpty(json) || restaurantId != RestaurantId) return;
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO receipt_format (restaurant_id, json, cached_at) VALUES (@rid, @json, @at)
            ON CONFLICT(restaurant_id) DO UPDATE SET json = excluded.json, cached_at = excluded.cached_at;
            """;
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        cmd.Parameters.AddWithValue("@json", json);
        cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns "" when nothing is cached for the restaurant or no file is open.
    /// </summary>
    public static string GetReceiptFormat(long restaurantId)
    {
        if (string.IsNullOrEmpty(_connStr)) return "";
        using var conn = new SqliteConnection(_connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT json FROM receipt_format WHERE restaurant_id = @rid";
        cmd.Parameters.AddWithValue("@rid", restaurantId);
        return cmd.ExecuteScalar() as string ?? "";
    }

    /// <summary>
    /// Column positions follow the SELECT list shared by GetOrdersBefore, GetOrdersSorted and
    /// GetOrder, so a column added there must be read at its new index here. Dollars come back as
    /// rounded cents: 0.29 × 100 is 28.999999999999996 in double arithmetic, which Math.Round turns
    /// into 29.
    /// </summary>
    private static Order ReadOrder(SqliteDataReader r)
    {
        return new Order
        {
            order_id = IdFromDb(r, 0) ?? "",
            restaurant_id = r.GetInt64(1),
            table_id = IdFromDb(r, 2),
            customer_name = r.IsDBNull(3) ? null : r.GetString(3),
            table_name = r.GetString(4),
            order_number = r.IsDBNull(5) ? null : r.GetInt32(5),
            status = r.GetString(6),
            payment_status = r.GetString(7),
            total = (long)System.Math.Round(r.GetDouble(8) * 100.0),
            tip = (long)System.Math.Round(r.GetDouble(9) * 100.0),
            currency = r.IsDBNull(10) ? "" : r.GetString(10),
            notes = r.GetString(11),
            created_at = ParseUtc(r.GetString(12)),
            updated_at = ParseUtc(r.GetString(13)),
            order_type = r.IsDBNull(14) ? "" : r.GetString(14),
            paid_amount = (long)System.Math.Round(r.GetDouble(15) * 100.0),
            refunded = (long)System.Math.Round(r.GetDouble(16) * 100.0),
            marked_paid = r.GetInt64(17) != 0,
            paid_at = r.IsDBNull(18) || r.GetString(18) == "" ? null : ParseUtc(r.GetString(18)),
        };
    }

    /// <summary>
    /// Fills in the order's items, then its add-ons by sort_order, then its refunds oldest first,
    /// each with its own query on the caller's connection. The order's lists are appended to, not
    /// cleared.
    /// </summary>
    private static void LoadDetail(SqliteConnection conn, Order o)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id, name, price, quantity, qty_cancelled, notes FROM order_items WHERE order_id = @oid";
            cmd.Parameters.AddWithValue("@oid", IdToDb(o.order_id));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                o.items.Add(new OrderItem
                {
                    id = IdFromDb(r, 0) ?? "",
                    order_id = o.order_id,
                    name = r.GetString(1),
                    price = r.GetDouble(2) * 100.0,
                    quantity = r.GetInt32(3),
                    qty_cancelled = r.GetInt32(4),
                    notes = r.IsDBNull(5) ? "" : r.GetString(5),
                });
        }

        // Add-ons after the lines, each once (no join: a join repeats a line's
        // columns once per add-on, and an order has any number of both).
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id, name, amount, sort_order FROM order_price_addons WHERE order_id = @oid ORDER BY sort_order ASC";
            cmd.Parameters.AddWithValue("@oid", IdToDb(o.order_id));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                o.price_addons.Add(new OrderPriceAddon
                {
                    id = IdFromDb(r, 0) ?? "",
                    name = r.GetString(1),
                    amount_cents = (long)System.Math.Round(r.GetDouble(2) * 100.0),
                    sort_order = r.GetInt32(3),
                });
        }
        // Refunds are read only when the order says money was refunded, mirroring the write in
        // UpsertOrders; rowid keeps refunds of the same second in the order UpsertOrders inserted
        // them.
        if (o.refunded <= 0) return;
        using var refundCmd = conn.CreateCommand();
        refundCmd.CommandText = "SELECT amount, created_at FROM order_refunds WHERE order_id = @oid ORDER BY created_at ASC, rowid ASC";
        refundCmd.Parameters.AddWithValue("@oid", IdToDb(o.order_id));
        using var refunds = refundCmd.ExecuteReader();
        while (refunds.Read())
            o.refunds.Add(new OrderRefund
            {
                amount = (long)System.Math.Round(refunds.GetDouble(0) * 100.0),
                created_at = ParseUtc(refunds.GetString(1)),
            });
    }

    // Stored timestamps are UTC text, parsed with InvariantCulture whatever the
    // process culture. Text that does not parse yields DateTime.MinValue.
    private static DateTime ParseUtc(string raw)
    {
        // Stored text carries no zone: AssumeUniversal reads it as UTC and AdjustToUniversal keeps
        // it in UTC instead of converting to local time, and SpecifyKind then marks the result
        // Utc.
        if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
            return DateTime.MinValue;
        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
    }

    /// <summary>
    /// Precomputes, for each of the 256 byte values, the result of eight shift-and-xor steps, so
    /// Crc32 processes a whole byte with one table lookup.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    // zlib-table CRC-32 (reflected polynomial 0xEDB88320) over the UTF-8 bytes.
    private static readonly uint[] _crcTable = BuildCrcTable();

    /// <summary>
    /// Standard CRC-32: start from all ones, fold each UTF-8 byte through the table, then invert;
    /// "123456789" gives 0xCBF43926, so both copies of a day must build identical key strings and
    /// hash them the same way to compare.
    /// </summary>
    internal static uint Crc32(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        uint crc = 0xFFFFFFFFu;
        foreach (var b in bytes) crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    /// <summary>
    /// Each bar's value is revenue for "income" and the order count otherwise. Heights scale so the
    /// largest bar is 180 and any non-zero bar is at least 4: values 1, 45 and 90 give 4, 90 and
    /// 180.
    /// </summary>
    private static List<StatBar> ToStatBars(List<(string Key, string Label, long Cnt, double Rev)> rows,
        string period, string metric)
    {
        var bars = rows.Select(row =>
        {
            double val = metric == "income" ? row.Rev : row.Cnt;
            string label = FormatLabel(row.Label, period);
            return new StatBar { Label = label, Value = val };
        }).ToList();

        // When every value is 0, max stays 0 and all heights stay 0, so nothing is divided by
        // zero.
        double max = bars.Count > 0 ? bars.Max(b => b.Value) : 0;
        foreach (var b in bars)
        {
            b.BarHeight = max > 0 && b.Value > 0 ? System.Math.Max(4, b.Value / max * 180) : 0;
            b.ValueLabel = metric == "income" ? CurrencyUtil.FormatWhole(b.Value) : b.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
        return bars;
    }

    /// <summary>
    /// Month keys become a three-letter month and a two-digit year, and week keys, which hold the
    /// Monday's date, become MM/dd/yy; year keys and anything that does not parse are shown as they
    /// are.
    /// </summary>
    private static string FormatLabel(string raw, string period)
    {
        if (period == "month" && DateTime.TryParseExact(
            raw, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var my))
            return my.ToString("MMM yy", System.Globalization.CultureInfo.InvariantCulture);
        if (period == "week" && DateTime.TryParseExact(
            raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var wd))
            return wd.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture);
        return raw;
    }

    // Serialises the sync throttle. Nothing else is shared.
    static readonly object _syncThrottleLock = new();
    /// <summary>
    /// Orders per request; a page shorter than this ends the order sync.
    /// </summary>
    const int OrderSyncPage = 500;

    // Caps on how many pages one sync reads.
    const int OrderSyncMaxPages = 100;

    /// <summary>
    /// Served rows per request, with their own page cap, so one served sync reads at most 100 ×
    /// 1000 rows.
    /// </summary>
    const int ServedSyncPage = 1000;
    const int ServedSyncMaxPages = 100;

    // How long after an order's creation its served rows are looked for.
    const int ServedWithinDays = 100;
}
