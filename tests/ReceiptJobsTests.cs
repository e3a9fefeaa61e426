using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ManagerDesktop.Ava;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Services;
using StubServer;
using Xunit;
using Order = ManagerDesktop.Models.Order;

namespace ManagerDesktop.Tests;

// The manager app signed in through its sign-in window against a stand-in started here, with a
// data folder of the test's own. The window's file and folder pickers answer with the path in
// Pick: the app asks TopLevel.StorageProvider, which keeps the provider in a private field.
public abstract class JobsTestBase : IAsyncLifetime
{
    protected readonly string Temp = Directory.CreateTempSubdirectory("jobs-").FullName;
    protected StubHandle Stub = null!;
    protected MainWindow Main = null!;
    protected string? Pick;
    readonly List<Window> _windows = new();

    public Task InitializeAsync() => Task.CompletedTask;

    protected async Task StartStub()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
        LocalDbService.ResetSyncThrottleForTests();
        AppShell.Current = null;
        Stub = await StubHost.StartAsync("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json"), Path.Combine(Temp, "printed"));
        ApiService.BaseUrl = Stub.BaseUrl;
    }

    protected async Task<string> Post(string path, object body)
    {
        using var http = new HttpClient();
        var r = await http.PostAsync(Stub.BaseUrl + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        return await r.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }

    // A customer's order at table 1, placed at `at` (UTC) when given; returns its id.
    protected async Task<string> Place(string item, int quantity, DateTime? at = null, bool paid = true) =>
        JsonDocument.Parse(await Post("/customer/orders", new
        {
            table_id = "table-1", paid, created_at = at?.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            items = new[] { new { menu_item_id = item, quantity } },
        })).RootElement.GetProperty("order_id").GetString()!;

    protected async Task SignIn(bool cashier)
    {
        var login = new LoginWindow();
        _windows.Add(login);
        login.Show();
        var f = login.Form;
        if (cashier)
        {
            f.RadioCashier.IsChecked = true;
            f.TxtRestaurant.Text = "harbour-kitchen";
            f.TxtUsername.Text = "cashier";
            f.TxtPassword.Text = "cashier-pass";
        }
        else
        {
            f.TxtEmail.Text = "manager@example.com";
            f.TxtPassword.Text = "manager-pass";
        }
        Click(f.BtnLogin);
        await Until(() => AppShell.Current is MainWindow);
        _windows.Add(Main = (MainWindow)AppShell.Current!);
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Main, Picker());
    }

    // Under the UI thread's own context, as the app runs its async void handlers.
    protected static void OnUi(Action act)
    {
        var runner = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new AvaloniaSynchronizationContext());
        try { act(); }
        finally { SynchronizationContext.SetSynchronizationContext(runner); }
    }

    protected static void Click(Button b) => OnUi(() => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));

    protected static async Task Until(Func<bool> done, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    protected async Task<T> Shown<T>(Func<T, bool>? ready = null) where T : Control
    {
        await Until(() => Main.GetVisualDescendants().OfType<T>().Any(c => ready?.Invoke(c) ?? true));
        return Main.GetVisualDescendants().OfType<T>().First(c => ready?.Invoke(c) ?? true);
    }

    protected static Button ButtonIn(Visual v, string label) =>
        v.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == label);

    protected static string TextOf(Visual v) =>
        string.Join("\n", v.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));

    IStorageProvider Picker() => Fake.Of<IStorageProvider>((name, _) => name switch
    {
        "get_CanPickFolder" => true,
        "SaveFilePickerAsync" => Task.FromResult(Pick == null ? null : Item<IStorageFile>(Pick)),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Pick == null ? [] : [Item<IStorageFolder>(Pick)]),
        "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(null),
        _ => throw new NotSupportedException(name),
    });

    static T Item<T>(string path) => Fake.Of<T>((name, _) => name switch
    {
        "get_Name" => Path.GetFileName(path),
        "get_Path" => new Uri(path),
        "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(path)),
        "Dispose" => null,
        _ => throw new NotSupportedException(name),
    });

    public async Task DisposeAsync()
    {
        foreach (var w in _windows) w.Close();
        AuthService.CurrentUser = null;
        ApiService.Token = null;
        if (Stub != null) await Stub.DisposeAsync();
        LocalDbService.CloseConnections();
        try { Directory.Delete(Temp, true); } catch { }
    }
}

// An interface answered by one function of the member's name.
public class Fake : DispatchProxy
{
    Func<string, object?[]?, object?> _on = null!;
    protected override object? Invoke(MethodInfo? m, object?[]? args) => _on(m!.Name, args);
    public static T Of<T>(Func<string, object?[]?, object?> on)
    {
        var p = Create<T, Fake>();
        ((Fake)(object)p!)._on = on;
        return p;
    }
}

public sealed class ReceiptJobsTests : JobsTestBase
{
    async Task<ReceiptView> OpenReceipt(string orderId, string line)
    {
        var show = await Shown<Button>(b => b.Content as string == "Show receipt" && b.Tag is Order o && o.order_id == orderId);
        Click(show);
        return await Shown<ReceiptView>(r => TextOf(r).Contains(line));
    }

    async Task<string> Download(ReceiptView receipt)
    {
        Pick = Path.Combine(Temp, "saved.pdf");
        Click(ButtonIn(receipt, "Download"));
        await Until(() => TextOf(receipt).Contains("Saved saved.pdf."));
        var pdf = File.ReadAllText(Pick);
        Assert.StartsWith("%PDF", pdf);
        return pdf;
    }

    [AvaloniaFact]
    public async Task ReceiptShowsTheOrderTogglesItsQrAndSavesThePdf()
    {
        await StartStub();
        var id = await Place("item-soup", 2);
        await SignIn(cashier: true);

        var receipt = await OpenReceipt(id, "2 x Tomato Soup");
        Assert.Matches(@"TOTAL\s+\$13\.00", TextOf(receipt));

        Click(ButtonIn(receipt, "QR"));
        await Until(() => receipt.GetVisualDescendants().OfType<Image>().Single().Source != null);
        Assert.Contains("/receipt/harbour-kitchen/" + id, TextOf(receipt));
        Assert.DoesNotContain("Tomato Soup", TextOf(receipt));
        Click(ButtonIn(receipt, "Receipt"));
        Assert.Contains("2 x Tomato Soup", TextOf(receipt));

        Assert.Contains("2 x Tomato Soup", await Download(receipt));
    }

    // The server keeps 90 days: an order it no longer has is rebuilt from this computer's history.
    [AvaloniaFact]
    public async Task ReceiptOfAnOrderTheServerNoLongerHasComesFromTheHistory()
    {
        await StartStub();
        var id = await Place("item-burger", 2, DateTime.UtcNow.AddDays(-120));
        await SignIn(cashier: true);
        await Until(() => LocalDbService.GetOrder(id) != null);
        lock (Stub.State.Gate) Stub.State.Orders.RemoveAll(o => o.order_id == id);
        OnUi(() => Main.Navigate("Orders"));

        var receipt = await OpenReceipt(id, "2 x Burger");
        Assert.Contains("older than the 90 days the server keeps", TextOf(receipt));
        Assert.False(ButtonIn(receipt, "QR").IsVisible);
        Assert.Contains("2 x Burger", await Download(receipt));
    }
}
