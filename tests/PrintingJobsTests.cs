/*
 * Runs the kitchen-printing program's windows, its WsService connection and its printer probing
 * against a local StubHost server and TCP listeners that record what a printer would receive.
 * InitializeAsync starts the server off the UI thread, points ApiService at it, loads pairing data
 * from a temporary folder and subscribes the same static events that move the tray agent.
 * DisposeAsync undoes those static settings so the next test in the CoreStatics collection starts
 * from the same place. Tests go through the sign-in window to the main window, or connect the
 * agent directly and push print_ticket messages through the server's hub, then read
 * acknowledgements back from the server's test endpoint. Waiting is done by Until, which runs
 * pending dispatcher jobs between checks.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ManagerDesktop.Ava;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using PrintingDesktop;
using StubServer;
using Xunit;
using static ManagerDesktop.Tests.JobsTestBase;
using LoginWindow = PrintingDesktop.LoginWindow;
using MainWindow = PrintingDesktop.MainWindow;

namespace ManagerDesktop.Tests;

// The kitchen-printing program (PrintingDesktop) under the test App, wired as its Program wires it, against the
// stand-in server and TCP listeners the tests open as printers.
[Collection(CoreStatics.Name)]
public sealed class PrintingJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Every window opened anywhere during the test, including those the program opens itself;
    /// tests find sign-in, main and quit windows here, and Dispose closes them all.
    /// </summary>
    readonly List<Window> _opened = new();
    /// <summary>
    /// Holds the class-handler subscription so Dispose can remove it and later tests are not
    /// recorded here.
    /// </summary>
    readonly IDisposable _watch;
    /// <summary>
    /// Used as the program's data folder, so the pairing file lives here and not in the user's real
    /// folder.
    /// </summary>
    readonly string _data = Directory.CreateTempSubdirectory("printing-data").FullName;
    /// <summary>
    /// Taken when the instance is built, before InitializeAsync changes it, and put back at the end
    /// of Dispose.
    /// </summary>
    readonly string _baseUrlBefore = ApiService.BaseUrl;
    /// <summary>
    /// The runner's context at construction, reinstalled first in Dispose.
    /// </summary>
    readonly SynchronizationContext? _runner = SynchronizationContext.Current;
    /// <summary>
    /// The three handlers are kept in fields so Dispose can unsubscribe the very delegates it
    /// subscribed; each posts to the UI thread, where the tray agent's window work must run.
    /// </summary>
    readonly Action _refused = () => Dispatcher.UIThread.Post(() => TrayAgent.ShowSignIn("This computer has stopped printing."));
    readonly Action<string> _stopped = notice => Dispatcher.UIThread.Post(() => TrayAgent.ServiceStopped(notice));
    readonly Action _connected = () => Dispatcher.UIThread.Post(TrayAgent.Connected);
    /// <summary>
    /// Set only by Lifetime, so Dispose restores the application's field only for tests that
    /// installed one.
    /// </summary>
    ClassicDesktopStyleApplicationLifetime? _lifetime;
    object? _lifetimeBefore;
    StubHandle _stub = null!;

    public PrintingJobsTests()
    {
        // A class handler fires for every Window type, so windows made inside the program are
        // caught without the test having a reference to them.
        _watch = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => _opened.Add(w));
    }

    public async Task InitializeAsync()
    {
        // Started off the UI thread: the stand-in's loops must not come back to it, since nothing
        // pumps it while the runner waits for DisposeAsync.
        _stub = await Task.Run(() => StubHost.StartAsync("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json"),
            Directory.CreateTempSubdirectory("stub-printed").FullName));
        ApiService.BaseUrl = _stub.BaseUrl;
        // Must run before any sign-in, so the program reads and writes pairing data in the test's
        // own folder.
        UnattendedPrinting.Load(_data);
        PrintAgent.Install();
        // The connection asks the pairing code before connecting, as the program does on its own
        // start.
        WsService.BeforeConnect = UnattendedPrinting.BeforeConnect;
        UnattendedPrinting.CredentialRefused += _refused;
        WsService.OnServiceStopped += _stopped;
        WsService.OnConnected += _connected;
        // Whenever the tray agent needs a new sign-in window it gets a fresh one, which the class
        // handler then records.
        TrayAgent.WindowFactory = () => new LoginWindow();
    }

    StubState St => _stub.State;
    /// <summary>
    /// Present while this computer is paired; the pairing, sign-out and refusal tests check it
    /// appears and disappears.
    /// </summary>
    string Pairing => Path.Combine(_data, "print_device.json");
    /// <summary>
    /// The autostart entry is looked for under XDG_CONFIG_HOME, the folder the autostart code
    /// writes to in these tests.
    /// </summary>
    static string AutostartEntry => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", AppPaths.FolderName + ".desktop");

    // ── the jobs ──

    [Fact]
    public void OnLinuxEveryStartRunsAFullCopy()
    {
        // One copy at a time is Windows-only: elsewhere a second start claims too and wakes nobody.
        using var first = new SingleInstance("printing-tests");
        // Both copies use the same name, and both claims succeed.
        using var second = new SingleInstance("printing-tests");
        Assert.True(first.Claim());
        Assert.True(second.Claim());
        // With no copy listening, asking it to open must still return without error.
        second.AskRunningCopyToOpen();
    }

    [AvaloniaFact]
    public async Task SignInListsTheKitchenPrintersAndAWrongPasswordSaysSo()
    {
        var login = ShowLogin("not-the-password");
        await Until(() => login.TxtError.IsVisible);
        // The server's refusal is shown in the window's error text.
        Assert.Contains("Invalid credentials", login.TxtError.Text);

        // Enter pressed again while the sign-in is out starts no second one.
        var signIns = 0;
        // Counts only requests whose path ends with /auth/login and lets every request through.
        ApiService.UseHandlerForTests(new Gate(r =>
        {
            if (r.RequestUri!.AbsolutePath.EndsWith("/auth/login")) Interlocked.Increment(ref signIns);
            return Task.CompletedTask;
        }));
        login.TxtPassword.Text = "printing-pass";
        void Enter() => login.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // Both Enter presses run in one UI job, so the second arrives while the first sign-in is
        // still out.
        OnUi(() => { Enter(); Enter(); });
        var main = await Main();
        // The signed-in main window lists one printer, the kitchen one.
        Assert.Equal("Kitchen", Assert.Single(Rows(main)).name);
        Assert.Equal(1, signIns);
        // One sign-in opens one main window.
        Assert.Single(_opened.OfType<MainWindow>());
    }

    [AvaloniaFact]
    public async Task AddTestPrintEditAndRemoveAKitchenPrinter()
    {
        // A local listener acts as the bar printer; its address is typed into the dialog.
        using var bar = new TestPrinter();
        var main = await SignIn();

        Click(ButtonIn(main, "+ Add Printer"));
        var add = await DialogIn<PrinterSetupDialog>(main);
        Named<TextBox>(add, "TxtName").Text = "Bar";
        Named<TextBox>(add, "TxtAddress").Text = bar.Address;
        Click(Named<Button>(add, "BtnTest"));
        await Until(() => bar.Jobs.Count == 1);
        // The test print sends one job whose text carries the working message.
        Assert.Contains("Printer is working.", bar.Text(0));
        Click(Named<Button>(add, "BtnSave"));
        await Until(() => Rows(main).Any(p => p.name == "Bar" && p.address == bar.Address));

        await ClickRow(main, "Printer settings", "Bar");
        var edit = await DialogIn<PrinterSetupDialog>(main);
        // Editing only the copies to 2 leaves the name and address as they were.
        Named<NumericUpDown>(edit, "NumCopies").Value = 2;
        Click(Named<Button>(edit, "BtnSave"));
        await Until(() => Rows(main).Any(p => p.name == "Bar" && p.copies == 2));

        await ClickRow(main, "Remove", "Bar");
        Click(ButtonIn(await DialogIn<MessageDialogView>(main), "Yes"));
        await Until(() => Rows(main).All(p => p.name != "Bar"));
        // The removal reached the server as well as the list.
        lock (St.Gate) Assert.DoesNotContain(St.Printers, p => p.name == "Bar");
    }

    [AvaloniaFact]
    public async Task CatchUpSettingsSaveToTheServer()
    {
        var main = await SignIn();
        // Set on the UI thread so the toggle's change handlers run there; switching catch-up off
        // disables the pickup window panel.
        OnUi(() => main.TglCatchUp.IsChecked = false);
        await Until(() => !main.PickupWindowPanel.IsEnabled);
        lock (St.Gate) Assert.False(St.CatchUp);
        OnUi(() => main.TglCatchUp.IsChecked = true);
        await Until(() => { lock (St.Gate) return St.CatchUp; });

        // Values are typed as text and sent only when the save button is pressed.
        main.TxtPickupWindow.Text = "45";
        main.TxtPickupOrders.Text = "10";
        Click(main.BtnSavePickupWindow);
        await Until(() => { lock (St.Gate) return St.PickupWindowMinutes == 45 && St.PickupWindowOrders == 10; });
    }

    [AvaloniaFact]
    public async Task FindItAgainSavesThePrintersNewAddress()
    {
        // The kitchen printer stopped answering at its address; it answers at 127.0.0.28 now.
        using var moved = new TestPrinter("127.0.0.28", 9100);
        // Points the kitchen printer at a port with no listener, so the printer does not answer at
        // its saved address.
        lock (St.Gate) St.Printers[0].address = ClosedAddress();
        var main = await SignIn();

        // Twenty seconds, since the row's Find it again button appears only after the printer has
        // been found unreachable.
        await ClickRow(main, "Find it again", "Kitchen", 20);
        var find = await DialogIn<FindPrinterDialog>(main);
        var found = Named<ListBox>(find, "LstFound");
        // Up to 30 seconds for the search to list an entry that starts with the new address and a
        // space.
        await Until(() => (found.ItemsSource as List<string>)?.Any(r => r.StartsWith("127.0.0.28 ")) == true, 30);
        // Selects the entry by index, since the list holds plain strings.
        found.SelectedIndex = ((List<string>)found.ItemsSource!).FindIndex(r => r.StartsWith("127.0.0.28 "));
        Click(Named<Button>(find, "BtnUse"));

        // Using the found entry stores the bare address, without the rest of the listed text, on
        // the row and on the server.
        await Until(() => Rows(main).Single().address == "127.0.0.28");
        lock (St.Gate) Assert.Equal("127.0.0.28", St.Printers[0].address);
    }

    [AvaloniaFact]
    public async Task SigningInPairsThisComputerAndAnAutostartPrintsWithNobodySignedIn()
    {
        // The kitchen printer is pointed at a local listener before sign-in, so the unattended run
        // prints to it.
        using var kitchen = KitchenPrinter();
        await SignIn();
        // Signing in writes both the pairing file and the autostart entry.
        await Until(() => File.Exists(Pairing) && File.Exists(AutostartEntry));
        Assert.Contains("--autostart", File.ReadAllText(AutostartEntry));
        // The server registered one agent, and its id is this computer's device id.
        lock (St.Gate) Assert.Equal(UnattendedPrinting.DeviceId, Assert.Single(St.Agents).Id);

        // The restart at login: nobody signs in, the pairing comes back from the data folder.
        TrayAgent.AllowClose();
        // Windows are closed and their jobs run, then the connection, token and user are cleared,
        // so nothing from the signed-in run is left.
        foreach (var w in _opened.ToList()) w.Close();
        Dispatcher.UIThread.RunJobs();
        WsService.Stop();
        ApiService.Token = null;
        AuthService.CurrentUser = null;
        // The unattended start runs under a desktop lifetime, as it does at login.
        Lifetime();
        // Reading the data folder again brings back the pairing saved during sign-in.
        UnattendedPrinting.Load(_data);
        TrayAgent.StartUnattended(!Autostart.IsStartupLaunch(new[] { "--autostart" }));
        // Keeps retrying in the background until a user signs in; the task is not awaited.
        _ = UnattendedPrinting.KeepTryingToStart(() => AuthService.CurrentUser != null);

        await Until(() => UnattendedPrinting.RunningUnattended);
        // An unattended start shows no window.
        Assert.DoesNotContain(_opened, w => w.IsVisible);
        await Until(() => St.Hub.AnyAgent);
        // An order for table-1 is sent as a customer would send it.
        await PlaceOrder(new { table_id = "table-1", items = new[] { new { menu_item_id = "item-curry", quantity = 1 } } });
        await Until(() => kitchen.Jobs.Count == 1);
        // The kitchen ticket carries the ordered dish.
        Assert.Contains("Green Curry", kitchen.Text(0));
    }

    [AvaloniaFact]
    public async Task AnOrderPrintsItsKitchenTicketAndASwitchedOffPrinterIsAckedAsFailed()
    {
        // Not in a using block, since the test disposes it partway to switch the printer off.
        var kitchen = KitchenPrinter();
        await SignIn();
        await Until(() => St.Hub.AnyAgent);

        var order = await PlaceOrder(new
        {
            table_id = "table-1", notes = "Birthday, bring candles",
            items = new[] { new { menu_item_id = "item-soup", quantity = 2, notes = "no croutons" } },
        });
        await Until(() => kitchen.Jobs.Count == 1);
        foreach (var part in new[] { "KITCHEN", "TABLE 1", "2 x Tomato Soup", "no croutons", "Birthday, bring candles" })
            Assert.Contains(part, kitchen.Text(0));
        // Acks() is polled with .Result, and a printed ticket is acked as ok with an empty code.
        await Until(() => Acks().Result.Any(a => a.order_id == order && a.ok && a.code == ""));

        // Switched off: once the probe has seen it gone, the next ticket is refused without trying.
        kitchen.Dispose();
        // The probe must first have marked the printer unreachable, which can take up to fifteen
        // seconds.
        await Until(() => PrinterProbe.KnowsUnreachable("printer-kitchen"), 15);
        var takeaway = await PlaceOrder(new { items = new[] { new { menu_item_id = "item-burger", quantity = 1 } } });
        // An order with no table is refused at once with the unreachable code rather than a
        // connection error.
        await Until(() => Acks().Result.Any(a => a.order_id == takeaway && !a.ok && a.code == "unreachable"));
    }

    [AvaloniaFact]
    public async Task ClosingTheWindowKeepsPrintingInTheTrayAndQuittingAsksFirst()
    {
        // Installed before sign-in so the lifetime counts the windows that open.
        Lifetime();
        var main = await SignIn();
        await Until(() => AgentSettings.HasPrinters);
        // Closing the main window hides it and leaves printing running in the tray.
        main.Close();
        await Until(() => TrayAgent.Notice != null);
        Assert.False(main.IsVisible);
        Assert.True(WsService.IsRunning);

        // The tray menu's "Stop printing and quit" asks first; "Keep printing" keeps it going.
        var icon = (TrayIcon)typeof(TrayAgent).GetField("_icon", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
        Assert.True(icon.IsVisible);
        var menu = icon.Menu!;
        var quit = menu.Items.OfType<NativeMenuItem>().Single(i => i.Header == "Stop printing and quit");
        ((INativeMenuItemExporterEventsImplBridge)quit).RaiseClicked();
        await Until(() => _opened.OfType<QuitConfirmWindow>().Any(w => w.IsVisible));
        var ask = _opened.OfType<QuitConfirmWindow>().Single();
        Assert.True(ask.TxtPaired.IsVisible);
        Click(ask.BtnKeepPrinting);
        // Keep printing answers false, and the connection stays running.
        Assert.False(await ask.Answer);
        Assert.True(WsService.IsRunning);

        // Made directly, with true passed in, to check that the stop button answers true.
        var stop = new QuitConfirmWindow(true);
        stop.Show();
        Click(stop.BtnStop);
        Assert.True(await stop.Answer);
    }

    [AvaloniaFact]
    public async Task SignOutUnpairsAndReturnsToSignIn()
    {
        var main = await SignIn();
        // Signing out is tried only after the pairing and autostart entry exist, so their removal
        // can be checked.
        await Until(() => File.Exists(Pairing) && File.Exists(AutostartEntry));
        Click(ButtonIn(main, "Sign out"));
        Click(ButtonIn(await DialogIn<MessageDialogView>(main), "Yes"));

        await Until(() => !main.IsVisible && _opened.OfType<LoginWindow>().Any(w => w.IsVisible));
        // Signing out removes the pairing file and autostart entry, clears the user and
        // unregisters the agent on the server.
        Assert.False(File.Exists(Pairing));
        Assert.False(File.Exists(AutostartEntry));
        Assert.Null(AuthService.CurrentUser);
        lock (St.Gate) Assert.Empty(St.Agents);
    }

    [AvaloniaFact]
    public async Task AStoppedServiceReturnsToSignInWithItsNotice()
    {
        Lifetime();
        var main = await SignIn();
        await Until(() => St.Hub.AnyAgent);
        // The server's test endpoint sends the agent a service-stopped notice with this reason.
        await Post("/_test/service-stopped", new { reason = "Service stopped for the test." });

        await Until(() => !main.IsVisible);
        var login = _opened.OfType<LoginWindow>().Single(w => w.IsVisible);
        // The reason reaches the sign-in window unchanged, through the _stopped handler.
        Assert.Equal("Service stopped for the test.", login.TxtError.Text);
        Assert.Null(AuthService.CurrentUser);
    }

    [AvaloniaFact]
    public async Task ARefusedDeviceCredentialReturnsToSignInAndDropsThePairing()
    {
        Lifetime();
        var main = await SignIn();
        await Until(() => St.Hub.AnyAgent && File.Exists(Pairing));

        // The server forgets this device and every sign-in, and drops the connection.
        lock (St.Gate) { St.Agents.Clear(); St.Sessions.Clear(); }
        // Close code 1001 drops every agent connection from the server side.
        St.Hub.CloseAll(1001, "restarting");

        // Thirty seconds, since the program has to reconnect and have its device credential
        // refused first.
        await Until(() => !main.IsVisible, 30);
        // The text comes from the _refused handler, and the pairing and autostart entry are gone.
        Assert.Contains("stopped printing", _opened.OfType<LoginWindow>().Single(w => w.IsVisible).TxtError.Text);
        Assert.False(File.Exists(Pairing));
        Assert.False(File.Exists(AutostartEntry));
    }

    [AvaloniaFact]
    public async Task UpdateSaysThisCopyWasNotInstalledByTheInstaller()
    {
        var login = new LoginWindow();
        login.Show();
        // The update task is not awaited; the test waits for its message to appear in the window
        // instead.
        _ = login.GetVisualDescendants().OfType<HelpMenuBar>().Single().ShowUpdate();
        await Until(() => login.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.Text?.Contains("not installed with the installer") == true));
    }

    // ── the rules the printing path rests on ──

    [AvaloniaFact]
    public async Task AckCodesSayWhyATicketDidNotPrint()
    {
        // Connects the agent directly, without any windows, so tickets can be pushed from the
        // server.
        await ConnectAgent();
        // Three tickets that cannot print, one for each ack code: no address, an unreadable
        // placed_at and a closed port.
        Ticket("no-address", "");
        Ticket("bad-payload", "127.0.0.1:9", ticket: new { placed_at = "not a date" });
        Ticket("refused", ClosedAddress());

        await Until(() => Acks().Result.Count == 3);
        // Keyed by job id; two acks for the same job would make ToDictionary throw.
        var acks = (await Acks()).ToDictionary(a => a.job_id);
        Assert.Equal("no_address", acks["no-address"].code);
        Assert.Equal("bad_payload", acks["bad-payload"].code);
        Assert.StartsWith("Cannot reach", acks["refused"].code);
        Assert.All(acks.Values, a => Assert.False(a.ok));
    }

    [AvaloniaFact]
    public async Task EachCopyIsItsOwnConnectionAndCopiesStopAtTen()
    {
        using var printer = new TestPrinter();
        await ConnectAgent();
        // Twelve copies are asked for, but only ten connections reach the printer, each with the
        // same bytes.
        Ticket("twelve", printer.Address, copies: 12);
        await Until(() => Acks().Result.Any(a => a.job_id == "twelve" && a.ok));
        Assert.Equal(10, printer.Jobs.Count);
        Assert.Single(printer.Jobs.Select(Convert.ToBase64String).Distinct());
    }

    [AvaloniaFact]
    public async Task TheProbeReportsAPrinterComingBackOnceAndKeepsTheProblemOfOneThatIsOff()
    {
        using var on = new TestPrinter();
        await ConnectAgent();
        // A printer the probe has never seen reports no reachability and an empty problem.
        Assert.Equal((null, ""), PrinterProbe.StateFor("on"));
        OrderPrinters.Replace(new[]
        {
            OrderPrinter.Create("on", "On", on.Address, "", 48, "", 1),
            OrderPrinter.Create("off", "Off", ClosedAddress(), "", 48, "", 1),
        });
        // The probe starts after the list is replaced, so its first round checks both printers.
        PrinterProbe.Start();

        await Until(() => PrinterProbe.StateFor("on").Reachable == true && PrinterProbe.StateFor("off").Reachable == false);
        // The problem for the closed port carries the socket error's name.
        Assert.Contains("ConnectionRefused", PrinterProbe.StateFor("off").Problem);
        // A second round finds it still there and says nothing more.
        var next = PrinterProbe.NextAttemptUtc;
        await Until(() => PrinterProbe.NextAttemptUtc > next, 15);
        // Only one printer_reachable message went to the server, for the printer that is on, and
        // none for the second round.
        lock (St.Gate)
            Assert.Equal(new[] { "on" }, St.AgentMessages.Select(m => JsonSerializer.SerializeToElement(m))
                .Where(m => m.GetProperty("type").GetString() == "printer_reachable")
                .Select(m => m.GetProperty("payload").GetProperty("printer_id").GetString()));
    }

    [AvaloniaFact]
    public async Task APairingTheServerNoLongerKnowsIsReplacedAndAnUnreachableServerKeepsIt()
    {
        // A printing sign-in gives the token the pairing calls need.
        ApiService.Token = (await ApiService.LoginPrinting("harbour-kitchen", "printing", "printing-pass"))!.token;
        // Saves a pairing for a device id the server has never registered.
        UnattendedPrinting.Save("forgotten-device", "old-token");

        // The unknown device is replaced by a new one registered on the server and saved to the
        // pairing file.
        Assert.True(await UnattendedPrinting.BindOrPair());
        var id = UnattendedPrinting.DeviceId;
        lock (St.Gate) Assert.Equal(id, Assert.Single(St.Agents).Id);
        Assert.Contains(id, File.ReadAllText(Pairing));

        // Points the program at a port with no listener; Dispose restores the address.
        ApiService.BaseUrl = "http://" + ClosedAddress();
        // When the server cannot be reached, the saved pairing is kept and still counts as
        // success.
        Assert.True(await UnattendedPrinting.BindOrPair());
        Assert.Equal(id, UnattendedPrinting.DeviceId);
    }

    // ── helpers ──

    LoginWindow ShowLogin(string password)
    {
        var login = new LoginWindow();
        login.Show();
        login.TxtRestaurant.Text = "harbour-kitchen";
        login.TxtPassword.Text = password;
        // Clicking starts the sign-in; the window is returned so its error text can be checked.
        Click(login.BtnSignIn);
        return login;
    }

    async Task<MainWindow> SignIn()
    {
        ShowLogin("printing-pass");
        return await Main();
    }

    async Task<MainWindow> Main()
    {
        // A main window counts as ready only once its printer list has rows; the newest such
        // window is returned.
        await Until(() => _opened.OfType<MainWindow>().Any(m => Rows(m).Any()));
        return _opened.OfType<MainWindow>().Last();
    }

    async Task ConnectAgent()
    {
        var user = (await ApiService.LoginPrinting("harbour-kitchen", "printing", "printing-pass"))!;
        ApiService.Token = user.token;
        // Starts the connection for the restaurant that signed in, then waits until the server
        // sees an agent.
        WsService.Start(user.restaurant_id);
        await Until(() => St.Hub.AnyAgent);
    }

    /// <summary>
    /// Each job gets printer id p- plus the job name and, by default, a one-burger ticket for Table
    /// 1.
    /// </summary>
    void Ticket(string job, string address, int copies = 1, object? ticket = null) =>
        St.Hub.ToAgents("print_ticket", new
        {
            job_id = job, printer_id = "p-" + job, printer_name = job, address, paper_columns = 48,
            media_type = "application/octet-stream", copies,
            ticket = ticket ?? new { order_id = "order-" + job, destination = "Table 1", items = new[] { new { quantity = 1, name = "Burger", notes = "" } } },
        });

    // The kitchen printer's address pointed at a listener of the test's own.
    TestPrinter KitchenPrinter()
    {
        var printer = new TestPrinter();
        // The first printer on the server is given this listener's address.
        lock (St.Gate) St.Printers[0].address = printer.Address;
        return printer;
    }

    static string ClosedAddress()
    {
        // Port 0 lets the system choose a free port; the listener is stopped at once, so a
        // connection there is refused, as the probe test's problem text shows.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var address = l.LocalEndpoint.ToString()!;
        l.Stop();
        return address;
    }

    // The program runs under the desktop lifetime, which the tray agent steers; the headless App has
    // none and takes none once set up, so the test puts one in its place for the test's length.
    static readonly System.Reflection.FieldInfo LifetimeField = typeof(Application)
        .GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
        .Single(f => f.FieldType == typeof(IApplicationLifetime));

    void Lifetime()
    {
        // The previous value is kept so Dispose can put it back.
        _lifetimeBefore = LifetimeField.GetValue(Application.Current);
        // Explicit shutdown, so closing the last window does not end the application.
        _lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // What the desktop start does before the App runs: the lifetime counts the windows opened.
        typeof(ClassicDesktopStyleApplicationLifetime).GetMethod("SubscribeGlobalEvents",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(_lifetime, null);
        LifetimeField.SetValue(Application.Current, _lifetime);
    }

    async Task<string> PlaceOrder(object body)
    {
        using var r = await Post("/customer/orders", body);
        // The server's reply carries the new order's id, which acks are matched against.
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("order_id").GetString()!;
    }

    async Task<HttpResponseMessage> Post(string path, object body)
    {
        using var http = new HttpClient();
        // Throws on any non-success status, so a failed test endpoint stops the test; the caller
        // disposes the response.
        var r = await http.PostAsJsonAsync(_stub.BaseUrl + path, body);
        r.EnsureSuccessStatusCode();
        return r;
    }

    /// <summary>
    /// Matches the JSON of the server's print-acks endpoint: the job, whether it printed, a reason
    /// code, and the order when there is one.
    /// </summary>
    sealed record Ack(string job_id, bool ok, string code, string? order_id);

    async Task<List<Ack>> Acks()
    {
        // Read with .Result on the UI thread, so its continuation must not wait for that thread.
        using var http = new HttpClient();
        return (await http.GetFromJsonAsync<List<Ack>>(_stub.BaseUrl + "/_test/print-acks").ConfigureAwait(false))!;
    }

    /// <summary>
    /// Empty until the list's source is a sequence of PrinterInfo, so waits can call it before
    /// anything has loaded.
    /// </summary>
    static IEnumerable<PrinterInfo> Rows(MainWindow m) => m.PrinterList.ItemsSource as IEnumerable<PrinterInfo> ?? [];

    /// <summary>
    /// Matches the button text, a PrinterInfo tag with that name, and visibility; two matches would
    /// make SingleOrDefault throw.
    /// </summary>
    static Button? RowButton(Visual v, string content, string printer) =>
        v.GetVisualDescendants().OfType<Button>().SingleOrDefault(b => b.Content as string == content && b.Tag is PrinterInfo p && p.name == printer && b.IsVisible);

    // The rows are rebuilt after each load, so the button is waited for.
    async Task ClickRow(Visual v, string content, string printer, int seconds = 10)
    {
        await Until(() => RowButton(v, content, printer) != null, seconds);
        Click(RowButton(v, content, printer)!);
    }

    async Task<T> DialogIn<T>(Visual v) where T : Control
    {
        // Waits until a dialog of this type is among the visual's children, then expects exactly
        // one.
        await Until(() => v.GetVisualDescendants().OfType<T>().Any());
        return v.GetVisualDescendants().OfType<T>().Single();
    }

    static async Task Until(Func<bool> done, int seconds = 10)
    {
        // With the default ten seconds the condition is checked about every 20 ms, and the
        // assertion fails with timed out once the time has passed.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            // Runs queued UI-thread work, such as the posted tray handlers, between checks.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public async Task DisposeAsync()
    {
        // A dispatcher job run by the test can leave the UI thread's own context installed; the
        // runner waits for this without pumping that thread, so nothing here may come back to it.
        SynchronizationContext.SetSynchronizationContext(_runner);
        // No lifetime while the windows close, so nothing decides to quit the test host.
        TrayAgent.AllowClose();
        if (_lifetime != null) LifetimeField.SetValue(Application.Current, _lifetimeBefore);
        _lifetime?.Dispose();
        // The connection and the probe are stopped before the windows close, so nothing reconnects
        // or probes during clean-up.
        WsService.Stop();
        PrinterProbe.Stop();
        foreach (var w in _opened.ToList()) w.Close();
        // Runs the jobs the closing windows queued.
        Dispatcher.UIThread.RunJobs();
        _watch.Dispose();
        UnattendedPrinting.CredentialRefused -= _refused;
        WsService.OnServiceStopped -= _stopped;
        WsService.OnConnected -= _connected;
        WsService.BeforeConnect = null;
        WsService.OnPrintJob = null;
        WsService.PrintAgentEnabled = false;
        // The pairing is forgotten and autostart turned off so neither carries into the next test.
        UnattendedPrinting.Forget();
        Autostart.Disable();
        OrderPrinters.ResetForTests();
        PrinterProbe.ResetForTests();
        ApiService.Token = null;
        ApiService.ResetHandlerForTests();
        AuthService.CurrentUser = null;
        ApiService.BaseUrl = _baseUrlBefore;
        // The server is disposed off the UI thread, for the same reason it was started there.
        await Task.Run(() => _stub.DisposeAsync().AsTask());
    }

    // A printer stand-in of the test's own: every connection's bytes, probes (no bytes) left out.
    sealed class TestPrinter : IDisposable
    {
        readonly TcpListener _listener;
        /// <summary>
        /// One entry per connection that sent bytes, so a run of copies shows up as separate jobs.
        /// </summary>
        public readonly ConcurrentQueue<byte[]> Jobs = new();

        /// <summary>
        /// Port 0 lets the system choose; a fixed address and port let a test place a printer at a
        /// known spot.
        /// </summary>
        public TestPrinter(string ip = "127.0.0.1", int port = 0)
        {
            _listener = new TcpListener(IPAddress.Parse(ip), port);
            _listener.Start();
            // The accept loop runs unawaited for the listener's lifetime.
            _ = Accept();
        }

        public string Address => _listener.LocalEndpoint.ToString()!;
        /// <summary>
        /// Decodes a job's bytes as UTF-8, so tests can look for ticket text.
        /// </summary>
        public string Text(int i) => Encoding.UTF8.GetString(Jobs.ElementAt(i));

        async Task Accept()
        {
            try
            {
                // Runs until Stop makes the accept call throw, which the outer catch swallows.
                while (true)
                {
                    var c = await _listener.AcceptTcpClientAsync();
                    // Each connection is read on its own task, so copies sent at once are all
                    // received.
                    _ = Task.Run(async () =>
                    {
                        using (c)
                        {
                            var bytes = new MemoryStream();
                            // Reads until the sender closes; a read error keeps whatever arrived
                            // before it.
                            try { await c.GetStream().CopyToAsync(bytes); } catch { }
                            // A connection that sent nothing, such as a reachability probe, leaves
                            // no job.
                            if (bytes.Length > 0) Jobs.Enqueue(bytes.ToArray());
                        }
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Stopping the listener refuses later connections and ends the accept loop.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
