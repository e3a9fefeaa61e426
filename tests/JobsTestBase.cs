using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ManagerDesktop.Ava;
using ManagerDesktop.Services;
using StubServer;
using Xunit;

namespace ManagerDesktop.Tests;

// The manager app signed in through its sign-in window against a stand-in started here, with a
// data folder of the test's own. What is process-wide (the shell, the signed-in user, a print
// agent, the receipt printers, the data folder) is reset before and after each test, so no test
// sees what another left. With pickers, the window's file and folder pickers answer with the path
// in Pick: the app asks TopLevel.StorageProvider, which keeps the provider in a private field.
public abstract class JobsTestBase : IAsyncLifetime
{
    protected readonly string Temp = Directory.CreateTempSubdirectory("jobs-").FullName;
    protected readonly List<Window> Opened = new();
    protected readonly List<Exception> Escaped = new();
    protected readonly HttpClient Http = new();
    protected StubHandle Stub = null!;
    protected MainWindow Main = null!;
    protected string? Pick;
    readonly int _patience;
    readonly bool _pickers;
    readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly IDisposable _watch;

    protected JobsTestBase(int patience = 10, bool pickers = false)
    {
        (_patience, _pickers) = (patience, pickers);
        _watch = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));
        Dispatcher.UIThread.UnhandledException += OnEscaped;
        AppShell.Current = null;
        AuthService.CurrentUser = null;
        // Another test may have left this process printing as a print agent, which would print
        // the tickets a test expects to be waiting.
        WsService.PrintAgentEnabled = false;
        WsService.OnPrintJob = null;
        // Created: AppPaths falls back to a relative folder when the data home does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Temp, "data")).FullName);
        LocalDbService.ResetSyncThrottleForTests();
        // The receipt printer list starts empty, as on a computer that never saved one.
        ReceiptPrinters.Load(Directory.CreateDirectory(Path.Combine(Temp, "receipt-printers")).FullName);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    void OnEscaped(object? s, DispatcherUnhandledExceptionEventArgs e) => Escaped.Add(e.Exception);

    protected async Task StartStub(string? service = null)
    {
        // Started off the UI thread: the stand-in's loops must not come back to it, since nothing
        // pumps it while the runner waits for DisposeAsync.
        Stub = await Task.Run(() => StubHost.StartAsync("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json"), Path.Combine(Temp, "printed")));
        ApiService.BaseUrl = Stub.BaseUrl;
        if (service != null) await SetService(service);
    }

    // The test's own call: the billing stand-in answers "none" until told otherwise.
    protected Task SetService(string status) => Post("/_test/service", new { status });

    protected async Task<string> Post(string path, object body)
    {
        var r = await Http.PostAsync(Stub.BaseUrl + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        return await r.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }

    // A customer's order at table 1, placed at `at` (UTC) when given; returns its id.
    protected async Task<string> Place(string item, int quantity, DateTime? at = null, bool paid = true) =>
        JsonDocument.Parse(await Post("/customer/orders", new
        {
            table_id = "table-1", paid, created_at = at?.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            items = new[] { new { menu_item_id = item, quantity } },
        })).RootElement.GetProperty("order_id").GetString()!;

    protected static LoginView OpenLogin()
    {
        var login = new LoginWindow();
        login.Show();
        return login.Form;
    }

    protected async Task<MainWindow> SignIn(bool cashier = false)
    {
        var f = OpenLogin();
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
        Main = (MainWindow)AppShell.Current!;
        if (_pickers)
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Main, Picker());
        return Main;
    }

    // The handlers are async void; under the UI thread's own context (not the test runner's) an
    // exception escaping one reaches Dispatcher.UnhandledException, where Until sees it.
    internal static void OnUi(Action act)
    {
        var runner = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new AvaloniaSynchronizationContext());
        try { act(); }
        finally { SynchronizationContext.SetSynchronizationContext(runner); }
    }

    internal static void Click(Button b) => OnUi(() => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));

    // Runs the UI thread's jobs and a render tick before each look, so what Until returns on has
    // been drawn, and fails on an exception that escaped a handler.
    protected async Task Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(_patience);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Assert.Empty(Escaped);
            if (done()) return;
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(20);
        }
    }

    // Time for replies already on their way to come back and be shown.
    protected Task Settle()
    {
        var end = DateTime.UtcNow.AddMilliseconds(400);
        return Until(() => DateTime.UtcNow > end);
    }

    protected async Task<T> Shown<T>(Func<T, bool>? ready = null) where T : Control
    {
        await Until(() => Main.GetVisualDescendants().OfType<T>().Any(c => ready?.Invoke(c) ?? true));
        return Main.GetVisualDescendants().OfType<T>().First(c => ready?.Invoke(c) ?? true);
    }

    internal static Button ButtonIn(Visual v, string label) =>
        v.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == label);

    internal static T Named<T>(Visual v, string name) where T : Control =>
        v.GetVisualDescendants().OfType<T>().Single(c => c.Name == name);

    protected static string TextOf(Visual v) =>
        string.Join("\n", v.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));

    IStorageProvider Picker() => Fake.Of<IStorageProvider>((m, _) => m.Name switch
    {
        "get_CanPickFolder" => true,
        "SaveFilePickerAsync" => Task.FromResult(Pick == null ? null : Item<IStorageFile>(Pick)),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Pick == null ? [] : [Item<IStorageFolder>(Pick)]),
        "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(null),
        _ => throw new NotSupportedException(m.Name),
    });

    static T Item<T>(string path) => Fake.Of<T>((m, _) => m.Name switch
    {
        "get_Name" => Path.GetFileName(path),
        "get_Path" => new Uri(path),
        "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(path)),
        "Dispose" => null,
        _ => throw new NotSupportedException(m.Name),
    });

    public virtual async Task DisposeAsync()
    {
        Dispatcher.UIThread.UnhandledException -= OnEscaped;
        _watch.Dispose();
        foreach (var w in Opened.ToList()) w.Close();
        (AppShell.Current as Window)?.Close();
        AppShell.Current = null;
        AuthService.CurrentUser = null;
        ApiService.Token = null;
        ApiService.ResetHandlerForTests();
        App.StartPage = "";
        WsService.PrintAgentEnabled = false;
        WsService.OnPrintJob = null;
        ReceiptPrinterProbe.Stop();
        // Not under Temp, which goes below: whatever runs next may still save the list.
        ReceiptPrinters.Load(Directory.CreateTempSubdirectory("receipt-printers").FullName);
        Http.Dispose();
        if (Stub != null) await Task.Run(() => Stub.DisposeAsync().AsTask());
        LocalDbService.CloseConnections();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        try { Directory.Delete(Temp, true); } catch { }
    }
}

// The app's requests, each passed on once `before` lets it go: a test holds one back, fails it
// or counts it.
internal sealed class Gate(Func<HttpRequestMessage, Task> before) : DelegatingHandler(new HttpClientHandler())
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        await before(request);
        return await base.SendAsync(request, ct);
    }
}

// An interface answered by one function of the member called.
public class Fake : DispatchProxy
{
    Func<MethodInfo, object?[]?, object?> _on = null!;
    protected override object? Invoke(MethodInfo? m, object?[]? args) => _on(m!, args);
    public static T Of<T>(Func<MethodInfo, object?[]?, object?> on)
    {
        var p = Create<T, Fake>();
        ((Fake)(object)p!)._on = on;
        return p;
    }
}
