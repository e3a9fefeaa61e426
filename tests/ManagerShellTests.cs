using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ManagerDesktop.Ava;
using ManagerDesktop.Services;
using StubServer;
using Xunit;

namespace ManagerDesktop.Tests;

// The manager program from its sign-in window, against the stand-in server.
public sealed class ManagerShellTests : IAsyncLifetime
{
    readonly List<Window> _opened = new();
    readonly List<Exception> _escaped = new();
    readonly IDisposable _watch;
    StubHandle? _stub;

    public ManagerShellTests()
    {
        _watch = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => _opened.Add(w));
        Dispatcher.UIThread.UnhandledException += OnEscaped;
        AppShell.Current = null;
        AuthService.CurrentUser = null;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    void OnEscaped(object? s, DispatcherUnhandledExceptionEventArgs e) => _escaped.Add(e.Exception);

    async Task<LoginView> Start(string service = "none")
    {
        var printed = Directory.CreateTempSubdirectory("stub-printed").FullName;
        _stub = await StubHost.StartAsync("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json"), printed);
        // The test's own call: the billing stand-in answers unpaid until told otherwise.
        lock (_stub.State.Gate) _stub.State.ServiceStatus = service;
        ApiService.BaseUrl = _stub.BaseUrl;
        var login = new LoginWindow();
        login.Show();
        return login.Form;
    }

    // The handlers are async void; under the UI thread's own context (not the test runner's) an
    // exception escaping one reaches Dispatcher.UnhandledException, where the test sees it.
    static void Click(Button b)
    {
        var runner = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new AvaloniaSynchronizationContext());
        try { b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
        finally { SynchronizationContext.SetSynchronizationContext(runner); }
    }

    async Task Until(Func<bool> done, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.Empty(_escaped);
            Assert.True(DateTime.UtcNow < end, "timed out");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    async Task<MainWindow> SignInAsManager(string service = "none")
    {
        var form = await Start(service);
        form.TxtEmail.Text = "manager@example.com";
        form.TxtPassword.Text = "manager-pass";
        Click(form.BtnLogin);
        await Until(() => AppShell.Current is MainWindow);
        return (MainWindow)AppShell.Current!;
    }

    [AvaloniaFact]
    public async Task ManagerSignsInAndSeesTheRestaurant()
    {
        var main = await SignInAsManager();
        await Until(() => main.TxtRestaurantName.Text == "Harbour Kitchen");
        Assert.Equal("Morgan Manager", main.TxtUserName.Text);
        Assert.True(main.BtnStaff.IsVisible);
        Assert.Empty(_escaped);
    }

    [AvaloniaFact]
    public async Task CashierSignsInToTheCashiersSidebar()
    {
        var form = await Start();
        form.RadioCashier.IsChecked = true;
        form.TxtRestaurant.Text = "harbour-kitchen";
        form.TxtUsername.Text = "cashier";
        form.TxtPassword.Text = "cashier-pass";
        Click(form.BtnLogin);
        await Until(() => AppShell.Current is MainWindow);
        var main = (MainWindow)AppShell.Current!;

        Assert.Equal("Cashier", main.TxtRole.Text);
        Assert.IsType<ManagerDesktop.Ava.Pages.OrdersPage>(main.ContentArea.Content);
        Assert.All(new[] { main.BtnOrders, main.BtnMenu, main.BtnTakeAway, main.BtnPrinters }, b => Assert.True(b.IsVisible));
        Assert.All(new[] { main.BtnDashboard, main.BtnTables, main.BtnStat, main.BtnStaff, main.BtnServices,
            main.BtnCredits, main.BtnInvoices }, b => Assert.False(b.IsVisible));
    }

    [AvaloniaFact]
    public async Task WrongPasswordIsRefusedOnTheForm()
    {
        var form = await Start();
        form.TxtEmail.Text = "manager@example.com";
        form.TxtPassword.Text = "not-the-password";
        Click(form.BtnLogin);
        await Until(() => form.TxtError.IsVisible);

        Assert.Contains("Invalid credentials", form.TxtError.Text);
        Assert.Null(AppShell.Current);
        Assert.Null(AuthService.CurrentUser);
    }

    [AvaloniaFact]
    public async Task SignOutReturnsToSignIn()
    {
        var main = await SignInAsManager();
        Click(main.GetVisualDescendants().OfType<Button>().Single(b => b.Content is string s && s.Contains("Sign Out")));
        await Until(() => main.GetVisualDescendants().OfType<ConfirmDialog>().Any());
        Click(main.GetVisualDescendants().OfType<ConfirmDialog>().Single().BtnYes);

        await Until(() => !main.IsVisible);
        Assert.IsType<LoginWindow>(_opened.Last());
        Assert.True(_opened.Last().IsVisible);
        Assert.Null(AuthService.CurrentUser);
        Assert.Null(ApiService.Token);
    }

    [AvaloniaFact]
    public async Task EverySidebarPageOpens()
    {
        var main = await SignInAsManager(service: "active");
        await Until(() => main.TxtRestaurantName.Text == "Harbour Kitchen");
        var nav = main.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains("nav") && b.Tag is string).ToList();
        Assert.Equal(11, nav.Count);

        foreach (var b in nav)
        {
            Click(b);
            await Until(() => b.Classes.Contains("active"));
            Assert.IsNotType<NotPortedPage>(main.ContentArea.Content);
            // Time for the page's own loads to come back and be drawn.
            var settle = DateTime.UtcNow.AddMilliseconds(400);
            await Until(() => DateTime.UtcNow > settle);
        }
        Assert.Empty(_escaped);
    }

    public async Task DisposeAsync()
    {
        Dispatcher.UIThread.UnhandledException -= OnEscaped;
        _watch.Dispose();
        foreach (var w in _opened.ToList()) w.Close();
        if (AppShell.Current is Window main) main.Close();
        AuthService.CurrentUser = null;
        ApiService.Token = null;
        if (_stub != null) await _stub.DisposeAsync();
    }
}
