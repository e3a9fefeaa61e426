/*
 * Tests of the local order history kept in a SQLite file. One test writes orders through
 * LocalDbService and reads them back in pages while every HTTP request fails. The other builds a
 * file with an older schema by hand and checks that opening it derives paid amounts. Both join the
 * core-statics collection because they change process-wide state: ApiService's handler and base
 * URL, and the open history file.
 */
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ManagerDesktop.Tests;

[Collection(CoreStatics.Name)]
public class CoreHistoryTests
{
    [Fact]
    public async Task SyncedOrdersComeBackPagedInTheSortsOrderWhenTheServerIsDown()
    {
        const long restaurant = 4242;
        HistoryLocation.Open(restaurant, "bistro");
        Assert.StartsWith(AppPaths.HistoryFolder(), LocalDbService.DatabasePath);
        var t = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // Builds a completed order at table T1 whose created and updated times are t plus the
        // given minutes; total is in minor units, so 1250 is read back as 1250 at the end.
        Order O(string id, int minutes, string paid, long total) => new()
        {
            order_id = id, restaurant_id = restaurant, table_name = "T1", status = "completed",
            payment_status = paid, total = total, created_at = t.AddMinutes(minutes), updated_at = t.AddMinutes(minutes),
        };
        // The insert order is neither time nor payment order, so only a real sort can produce the
        // pages: a is unpaid at minute 0, c is unpaid at minute 10, b is paid at minute 20.
        LocalDbService.UpsertOrders(new[] { O("a-old-unpaid", 0, "unpaid", 1250), O("b-new-paid", 20, "paid", 999), O("c-new-unpaid", 10, "unpaid", 1) });

        var baseUrl = ApiService.BaseUrl;
        ApiService.BaseUrl = "http://127.0.0.1:5080";
        // Every request fails before it is sent, so ReadPage can only answer from the local file,
        // and it flags ServerUnreachable.
        ApiService.UseHandlerForTests(new Gate(_ => Task.FromException(new HttpRequestException("server down"))));
        try
        {
            // Pages are zero-based with two per page: page 0 holds the first two of the three
            // sorted orders and page 1 the last one.
            var first = await OrderSearch.ReadPage(restaurant, "unpaid_first", 0, 2);
            var second = await OrderSearch.ReadPage(restaurant, "unpaid_first", 1, 2);

            Assert.True(first.ServerUnreachable);
            Assert.Equal(3, first.Total);
            // Unpaid before paid, newest first within each.
            Assert.Equal(new[] { "c-new-unpaid", "a-old-unpaid" }, first.Orders.Select(o => o.order_id));
            Assert.Equal(new[] { "b-new-paid" }, second.Orders.Select(o => o.order_id));
            Assert.Equal(1250, first.Orders[1].total);
        }
        finally
        {
            // Restored in finally because the handler and URL are static, and the next test in the
            // collection would otherwise inherit the failing handler.
            ApiService.ResetHandlerForTests();
            ApiService.BaseUrl = baseUrl;
        }
    }

    [Fact]
    public void AHistoryFromBeforePaidAmountsCountsRefundsOffWhatWasPaid()
    {
        const long restaurant = 4343;
        // The old file is made in its own temp folder at the path HistoryLocation.PathIn gives, so
        // Initialize finds it there.
        var folder = Directory.CreateTempSubdirectory("old-history").FullName;
        using (var old = new SqliteConnection($"Data Source={HistoryLocation.PathIn(folder, restaurant)}"))
        {
            old.Open();
            using var cmd = old.CreateCommand();
            // Totals are REAL and there is a refunded column but no paid_amount column; the order
            // was paid 20.0 with 5.0 refunded.
            cmd.CommandText = """
                CREATE TABLE orders (order_id TEXT NOT NULL PRIMARY KEY, restaurant_id INTEGER NOT NULL DEFAULT 0, table_id TEXT,
                    customer_name TEXT, table_name TEXT NOT NULL DEFAULT '', order_number INTEGER, status TEXT NOT NULL DEFAULT '',
                    payment_status TEXT NOT NULL DEFAULT '', total REAL NOT NULL DEFAULT 0, notes TEXT NOT NULL DEFAULT '',
                    created_at TEXT NOT NULL DEFAULT '', updated_at TEXT NOT NULL DEFAULT '', refunded REAL NOT NULL DEFAULT 0);
                INSERT INTO orders (order_id, restaurant_id, status, payment_status, total, refunded, created_at, updated_at)
                VALUES ('refunded-order', 4343, 'completed', 'paid', 20.0, 5.0, '2025-03-01T12:00:00Z', '2025-03-01T12:00:00Z');
                """;
            cmd.ExecuteNonQuery();
        }
        LocalDbService.Initialize(folder, restaurant);
        // Initialize turns the old REAL amounts into minor units and counts the refund off what
        // was paid: 20.0 - 5.0 = 15.0, which is 1500.
        Assert.Equal(1500, LocalDbService.GetOrder("refunded-order")!.paid_amount);
    }
}
