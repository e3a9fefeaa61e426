using System.Text;
using System.Text.Json;
using ManagerDesktop.Services;
using StubServer;
using Xunit;

namespace ManagerDesktop.Tests;

// The stand-in server driven through the program's own client: sign in, a customer's order,
// and the order found in the search the Orders page reads.
[Collection(CoreStatics.Name)]
public class StubClientTests
{
    [Fact]
    public async Task ManagerFindsACustomersOrderInTheSearch()
    {
        var printed = Directory.CreateTempSubdirectory("stub-printed").FullName;
        // Port 0 gives a free port; await using stops the host even when an assertion fails.
        await using var stub = await StubHost.StartAsync("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json"), printed);
        ApiService.BaseUrl = stub.BaseUrl;
        var user = await ApiService.Login("manager@example.com", "manager-pass");
        Assert.Equal("manager", user!.role);
        ApiService.Token = user.token;

        using var http = new HttpClient();
        var placed = await http.PostAsync(stub.BaseUrl + "/customer/orders", new StringContent(
            """{"table_id":"table-1","items":[{"menu_item_id":"item-burger","quantity":2}]}""", Encoding.UTF8, "application/json"));
        var orderId = JsonDocument.Parse(await placed.Content.ReadAsStringAsync()).RootElement.GetProperty("order_id").GetString();

        var page = await ApiService.SearchOrders("incompleted_first", OrderSearch.SplitDay(), null, 25, 0);
        var found = Assert.Single(page.orders);
        Assert.Equal(orderId, found.order_id);
        // Two burgers at 1250 each give 2500.
        Assert.Equal(2500, found.total);
        Assert.Equal(new List<int> { 1, 0 }, page.groups);
        // The token is process-wide, so clearing it keeps later tests from starting signed in.
        ApiService.Token = null;
    }
}
