/*
 * Headless UI tests of the manager program, driven from its sign-in window against the stub
 * server. They cover manager and cashier sign-in, a refused password, sign-out and every sidebar
 * page. They also cover a second device taking over the session, a stopped service, the help menu,
 * a start page from the command line and the crash log. Each test starts the stub and signs in
 * through JobsTestBase, clicks with routed events, and waits with Until, which pumps the UI thread
 * and fails if a handler threw. The class joins the core-statics collection, so it does not run
 * alongside the core tests that share process-wide state.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ManagerDesktop.Ava;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Services;
using Xunit;

namespace ManagerDesktop.Tests;

// The manager program from its sign-in window, against the stand-in server.
[Collection(CoreStatics.Name)]
public sealed class ManagerShellTests : JobsTestBase
{
    /// <summary>
    /// Starts the stub and shows the sign-in form unfilled, for tests that type their own
    /// credentials.
    /// </summary>
    async Task<LoginView> Start()
    {
        await StartStub();
        return OpenLogin();
    }

    /// <summary>
    /// When service is given, the stub's billing status is set to it before the manager signs in.
    /// </summary>
    async Task<MainWindow> SignInAsManager(string? service = null)
    {
        await StartStub(service);
        return await SignIn();
    }

    [AvaloniaFact]
    public async Task ManagerSignsInAndSeesTheRestaurant()
    {
        var main = await SignInAsManager();
        // The restaurant name is filled in after the window appears, so it is waited for; the
        // staff button is visible to a manager.
        await Until(() => main.TxtRestaurantName.Text == "Harbour Kitchen");
        Assert.Equal("Morgan Manager", main.TxtUserName.Text);
        Assert.True(main.BtnStaff.IsVisible);
        Assert.Empty(Escaped);
    }

    [AvaloniaFact]
    public async Task CashierSignsInToTheCashiersSidebar()
    {
        await StartStub();
        var main = await SignIn(cashier: true);

        // A cashier lands on the Orders page with four sidebar buttons visible, while the seven
        // manager buttons stay hidden.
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
        // The sign-out button is found by its text, and it asks for confirmation before signing
        // out.
        Click(main.GetVisualDescendants().OfType<Button>().Single(b => b.Content is string s && s.Contains("Sign Out")));
        await Until(() => main.GetVisualDescendants().OfType<ConfirmDialog>().Any());
        Click(main.GetVisualDescendants().OfType<ConfirmDialog>().Single().BtnYes);

        // Signing out hides the main window, opens a new visible LoginWindow and clears both the
        // user and the token.
        await Until(() => !main.IsVisible);
        Assert.IsType<LoginWindow>(Opened.Last());
        Assert.True(Opened.Last().IsVisible);
        Assert.Null(AuthService.CurrentUser);
        Assert.Null(ApiService.Token);
    }

    [AvaloniaFact]
    public async Task EverySidebarPageOpens()
    {
        // The nav buttons are those with the nav class and a string Tag; eleven are expected with
        // the service active.
        var main = await SignInAsManager(service: "active");
        await Until(() => main.TxtRestaurantName.Text == "Harbour Kitchen");
        var nav = main.GetVisualDescendants().OfType<Button>()
            .Where(b => b.Classes.Contains("nav") && b.Tag is string).ToList();
        Assert.Equal(11, nav.Count);

        foreach (var b in nav)
        {
            Click(b);
            // A clicked button gains the active class once navigation has happened, and the page
            // must not be the NotPortedPage placeholder.
            await Until(() => b.Classes.Contains("active"));
            Assert.IsNotType<NotPortedPage>(main.ContentArea.Content);
            // Time for the page's own loads to come back and be drawn.
            await Settle();
        }
        Assert.Empty(Escaped);
    }

    // The same account signing in on another device, as the stand-in sees a second device.
    async Task SignInElsewhere(bool force)
    {
        // Posts a desktop sign-in straight to the stub from another device id. Before this program
        // signs in, force false leads to the conflict box; after it has signed in, force true
        // closes its session.
        await Post("/auth/login/desktop", new
        {
            email = "manager@example.com", password = "manager-pass",
            app_type = "windows", device_name = "FRONT-DESK-PC", device_id = "other-device", force,
        });
    }

    async Task<LoginWindow> SignedOut(MainWindow main)
    {
        // Waits for the main window to hide, then returns the last visible LoginWindow, whose form
        // carries the notice.
        await Until(() => !main.IsVisible);
        Assert.Null(AuthService.CurrentUser);
        return Opened.OfType<LoginWindow>().Last(w => w.IsVisible);
    }

    [AvaloniaFact]
    public async Task SignInAnywayTakesOverFromTheOtherDevice()
    {
        var form = await Start();
        await SignInElsewhere(force: false);
        form.TxtEmail.Text = "manager@example.com";
        form.TxtPassword.Text = "manager-pass";
        Click(form.BtnLogin);
        // The earlier sign-in elsewhere makes the conflict box appear with one session listed and
        // the sign-in button hidden; confirming signs in anyway.
        await Until(() => form.ConflictBox.IsVisible);

        Assert.Equal("This account is already signed in on another device.", form.TxtConflict.Text);
        Assert.Single(form.ConflictList.ItemsSource!.Cast<object>());
        Assert.False(form.BtnLogin.IsVisible);
        Click(form.BtnConflictConfirm);
        await Until(() => AppShell.Current is MainWindow);
    }

    [AvaloniaFact]
    public async Task SessionClosedByTheServerSignsOutWithItsNotice()
    {
        var main = await SignInAsManager();
        await Until(() => main.TxtRestaurantName.Text == "Harbour Kitchen");
        // Forcing the sign-in elsewhere closes this session; the dashboard click then sends a
        // request that is refused, which signs the program out.
        await SignInElsewhere(force: true);
        // The next signed-in request is refused.
        Click(main.BtnDashboard);

        var login = await SignedOut(main);
        Assert.Equal("This account signed in on another device, so this sign-in was closed.", login.Form.TxtError.Text);
    }

    [AvaloniaFact]
    public async Task StoppedServiceSignsOutWithItsNotice()
    {
        var connected = false;
        Action up = () => connected = true;
        // The test posts the stop only once the websocket has connected; the handler is removed in
        // finally because the event is static.
        WsService.OnConnected += up;
        try
        {
            var main = await SignInAsManager();
            await Until(() => connected);
            // The stub announces that the service has stopped, which signs the program out with
            // its notice.
            await Post("/_test/service-stopped", new { });

            var login = await SignedOut(main);
            Assert.Equal("This restaurant's service has stopped.", login.Form.TxtError.Text);
        }
        finally { WsService.OnConnected -= up; }
    }

    [AvaloniaFact]
    public async Task HelpMenuShowsTheVersionAndCannotUpdateACopyNotInstalled()
    {
        var window = TopLevel.GetTopLevel(await Start())!;
        var bar = window.GetVisualDescendants().OfType<HelpMenuBar>().Single();
        // The expected version is read from the app project's version.txt, four folders up from
        // the test binaries.
        var version = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../ManagerDesktopAva/version.txt")).Trim();

        // The version item and the update item both open an UpdateDialog; each dialog is checked
        // and closed before the next item is clicked.
        foreach (var item in new[] { bar.VersionInfoItem, bar.UpdateItem })
        {
            item.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.MenuItem.ClickEvent));
            UpdateDialog? dialog = null;
            // The assignment inside the condition keeps the dialog found on the look that passed.
            await Until(() => (dialog = window.GetVisualDescendants().OfType<UpdateDialog>().SingleOrDefault()) != null);

            Assert.Contains("Version " + version, dialog!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? ""));
            Assert.Equal("This copy was not installed with the installer, so it cannot update itself.", dialog.StatusText);
            Assert.True(dialog.ShowsLink);
            Assert.Equal(new[] { "Close" }, dialog.ButtonLabels);
            dialog.Press("Close");
            await Until(() => !window.GetVisualDescendants().OfType<UpdateDialog>().Any());
        }
    }

    [AvaloniaFact]
    public async Task StartPageFromTheCommandLineOpensAfterSignIn()
    {
        // Set before sign-in, as a command-line argument would be; DisposeAsync clears it.
        App.StartPage = "Stat";
        var main = await SignInAsManager();
        Assert.IsType<ManagerDesktop.Ava.Pages.StatPage>(main.ContentArea.Content);
    }

    [AvaloniaFact]
    public void ExceptionEscapingTheUiIsWrittenToTheCrashLog()
    {
        var log = Path.Combine(AppPaths.DataFolder(), "crash.log");
        // Deleted first, so the text read below can only come from this exception.
        File.Delete(log);
        // The App installed CrashGuard's UI handler as it started.
        Dispatcher.UIThread.Post(() => throw new InvalidOperationException("crash guard check"));
        Dispatcher.UIThread.RunJobs();

        var text = File.ReadAllText(log);
        Assert.Contains("an exception escaped a UI callback; the app carried on", text);
        Assert.Contains("InvalidOperationException: crash guard check", text);
    }
}
