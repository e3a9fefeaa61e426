/*
 * Drives the manager program's Tables, Take-away, Staff, Services, Credits and Invoices pages end
 * to end. Each test signs in with a chosen service status, clicks a sidebar button and waits for
 * the page in the main window's content area. It then works the page's dialogs by finding buttons
 * and text boxes in the visual tree, and checks both the page and the server state under the
 * server's lock. Every dialog step waits for the dialog to appear before typing and for it to
 * vanish before the next step. Seams swaps Avalonia's windowing and storage services so that saved
 * QR files and opened links can be observed; a fresh one is made at each sign-in and undone on
 * disposal.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ManagerDesktop.Ava;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Ava.Pages;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using StubServer;
using Xunit;
using AppTable = ManagerDesktop.Models.Table;

namespace ManagerDesktop.Tests;

// Tables, take-away, staff accounts and billing, through the pages as MainWindow builds them,
// against the stand-in server, signed in through the real sign-in window.
public sealed class PagesJobsTests : JobsTestBase
{
    /// <summary>
    /// Replaced by SignInAsManager before the server starts, so every test signs in first;
    /// DisposeAsync uses a null-conditional call in case no sign-in happened.
    /// </summary>
    Seams _seams = null!;

    [AvaloniaFact]
    public async Task TablesAddEditDeleteQrCodeAndOpenLink()
    {
        await SignInAsManager("active");
        var page = await Open<TablesPage>(Main.BtnTables);
        // The page starts with two rows, counted by the visible Edit buttons whose tag is a table.
        await Until(() => Tagged<AppTable>(page, "Edit").Count() == 2);

        // A table is saved with a name and a capacity, while a counter is saved with only a name,
        // so its second box is left as the dialog filled it.
        await SaveTable(ButtonIn(page, "+ Add Table"), "Patio", "6");
        await SaveTable(ButtonIn(page, "+ Add Counter"), "Bar");
        // Two added to the first two makes four rows.
        await Until(() => Tagged<AppTable>(page, "Edit").Count() == 4);
        // Renaming through the Patio row's Edit button leaves the capacity of 6 typed earlier,
        // which the next check reads back from the server.
        await SaveTable(await One(() => Tagged<AppTable>(page, "Edit").Where(b => ((AppTable)b.Tag!).name == "Patio")), "Patio Big");
        await Until(() => StandIn(s => s.Tables.Any(t => t is { name: "Patio Big", capacity: 6, kind: "table" })));
        Assert.True(StandIn(s => s.Tables.Any(t => t is { name: "Bar", kind: "counter" })));

        Click(await One(() => Tagged<AppTable>(page, "Delete").Where(b => ((AppTable)b.Tag!).name == "Bar")));
        Click(ButtonIn(await Dialog<DialogBase>(), "Yes"));
        // Removing Bar takes the four rows back to three.
        await Until(() => Tagged<AppTable>(page, "Edit").Count() == 3);
        Assert.False(StandIn(s => s.Tables.Any(t => t.name == "Bar")));

        // QR Code and Open Link must both produce this same address for table-1.
        var link = $"{Stub.BaseUrl}/store/harbour-kitchen/menu/table-1";
        Click(await One(() => Tagged<AppTable>(page, "↓ QR Code").Where(b => ((AppTable)b.Tag!).id == "table-1")));
        // Saved returns null until the file exists and can be read, so the loop keeps polling
        // until the written bytes equal the QR image that Documents.Qr makes for the link.
        await Until(() => _seams.Saved()?.SequenceEqual(Documents.Qr(link)) == true);
        Click(await One(() => Tagged<AppTable>(page, "Open Link").Where(b => ((AppTable)b.Tag!).id == "table-1")));
        await Until(() => _seams.Opened.Count == 1);
        Assert.Equal(link, _seams.Opened[0].ToString());

        // A table the server no longer has gives no QR: the error shows and nothing is saved.
        lock (Stub.State.Gate) Stub.State.Tables.RemoveAll(t => t.name == "Patio Big");
        // The page was not reloaded and still lists the removed table, so its button is found by
        // its old name.
        Click(await One(() => Tagged<AppTable>(page, "↓ QR Code").Where(b => ((AppTable)b.Tag!).name == "Patio Big")));
        Assert.Contains("Table not found", TextOf(await Dialog<MessageDialogView>()));
        // The file still holds the first QR code, so the failed request wrote nothing over it.
        Assert.Equal(Documents.Qr(link), _seams.Saved());
    }

    [AvaloniaFact]
    public async Task TakeAwayQrBusyPauseAndBackToNormal()
    {
        await SignInAsManager("active");
        var page = await Open<TakeAwayPage>(Main.BtnTakeAway);
        var store = $"{Stub.BaseUrl}/store/harbour-kitchen";
        // The link text is checked only after the QR image has appeared, so both come from the
        // same load.
        await Until(() => page.ImgQR.Source != null);
        Assert.Equal(store, page.TxtLink.Text);
        Click(ButtonIn(page, "↓ Download QR"));
        await Until(() => _seams.Saved()?.SequenceEqual(Documents.Qr(store)) == true);

        // Busy for 30 extra minutes over one hour: Near then accepts a busy_until within two
        // minutes of now plus 60.
        await Rush(page.BtnBusy, "BtnRushYes", "RbMinutes30", "RbLength1h");
        await Until(() => page.TxtRushState.Text!.StartsWith("Busy: +30 min until"));
        Assert.True(StandIn(s => s.Busy is { busy: true, minutes: 30 } && Near(s.Busy.busy_until, 60)));

        // Cancelled, the dialog changes nothing, on the page or on the server.
        await Rush(page.BtnPause, "BtnRushCancel");
        await Settle();
        Assert.StartsWith("Busy: +30 min until", page.TxtRushState.Text);
        Assert.True(StandIn(s => s.Busy.busy && !s.Pause.paused));

        // Pausing for one hour also clears busy on the server, as the check below expects.
        await Rush(page.BtnPause, "BtnRushYes", "RbLength1h");
        await Until(() => page.TxtRushState.Text!.StartsWith("Paused until"));
        Assert.True(StandIn(s => s.Pause.paused && Near(s.Pause.paused_until, 60) && !s.Busy.busy));

        await Rush(page.BtnNormal, "BtnRushYes");
        await Until(() => page.TxtRushState.Text == "Taking take-away orders");
        Assert.True(StandIn(s => !s.Pause.paused && !s.Busy.busy));
        // The back-to-normal button is hidden once the page reports normal taking.
        Assert.False(page.BtnNormal.IsVisible);
    }

    [AvaloniaFact]
    public async Task StaffAddChefStaffCashierChangeAndShowPasswordRemove()
    {
        await SignInAsManager("active");
        var page = await Open<StaffPage>(Main.BtnStaff);
        await AddStaff(page, "+ Add Chef", "Dana Chef", "dana");
        await AddStaff(page, "+ Add Staff", "Eli Staff", "eli");
        await AddStaff(page, "+ Add Cashier", "Fay Cashier", "fay");
        // Three new accounts on top of the four the page started with make seven.
        await Until(() => page.TxtSub.Text == "7 accounts");
        // Each add button sets the role, so the three usernames map to chef, staff and cashier in
        // the order they were added.
        Assert.Equal(["chef", "staff", "cashier"], new[] { "dana", "eli", "fay" }.Select(u => Account(u)!.role));

        Click(await One(() => Row(page, "eli").Where(b => b.Content as string == "✏ Password")));
        var dlg = await Dialog<PasswordDialog>();
        Boxes(dlg).Single().Text = "eli-new-pass";
        // The grid's current source is kept so the wait below can tell that the list was reloaded,
        // not only that the server stored the password.
        var shown = page.GridStaff.ItemsSource;
        Click(ButtonIn(dlg, "Update"));
        await Until(() => Account("eli")?.password == "eli-new-pass" && page.GridStaff.ItemsSource != shown);
        // The only button in the row whose content is a panel rather than text is the one that
        // reveals the password; afterwards the row's member shows the new one.
        Click(await One(() => Row(page, "eli").Where(b => b.Content is Panel)));
        await Until(() => ((StaffMember)Row(page, "eli").First().Tag!).PasswordDisplay == "eli-new-pass");

        // The stand-in refuses to remove the manager and the printing account: they get no Remove.
        await Until(() => Removable(page).Count() == 5);
        Assert.DoesNotContain(Removable(page), m => m.role is "manager" or "printing");
        Click(await One(() => Row(page, "fay").Where(b => b.Content as string == "Remove")));
        Click(ButtonIn(await Dialog<DialogBase>(), "Yes"));
        // Removing one account takes seven down to six.
        await Until(() => page.TxtSub.Text == "6 accounts");
        Assert.Null(Account("fay"));
    }

    [AvaloniaFact]
    public async Task ServicesCreditsInvoicesShowTheBillingStandInAndPayInvoiceOpensCheckout()
    {
        await SignInAsManager("active");
        var services = await Open<ServicesPage>(Main.BtnServices);
        // Exactly two plans are listed while the header asks for a plan to be chosen.
        await Until(() => services.PlanList.ItemCount == 2);
        Assert.Equal("Please choose any plan in the web manager to start the service.", services.TxtHeader.Text);

        var credits = await Open<CreditsPage>(Main.BtnCredits);
        // The balance of $15.00 agrees with the two history entries, +$20.00 and -$5.00.
        await Until(() => credits.TxtBalance.Text == "$15.00");
        Assert.Equal(["+$20.00", "-$5.00"], ((IEnumerable<CreditEntry>)credits.HistoryGrid.ItemsSource!).Select(c => c.AmountDisplay));

        var invoices = await Open<InvoicePage>(Main.BtnInvoices);
        await Until(() => invoices.BtnPayInvoice.IsVisible);
        Assert.Equal("Pay Invoice ($29.00)", invoices.BtnPayInvoice.Content);
        Assert.Equal([9001L, 9002L], ((IEnumerable<InvoiceEntry>)invoices.InvoiceGrid.ItemsSource!).Select(i => i.id));
        // Paying opens the checkout address through the launcher seam rather than inside the
        // program.
        Click(invoices.BtnPayInvoice);
        await Until(() => _seams.Opened.Count == 1);
        Assert.Equal($"{Stub.BaseUrl}/checkout/pay-invoices", _seams.Opened[0].ToString());

        // A page that fails to load leaves paging open on the page still shown, to try again.
        lock (Stub.State.Gate)
            for (var i = 0; i < 9; i++) Stub.State.Bill.invoices.Add(JsonSerializer.SerializeToElement(new { id = 9100 + i, is_paid = true }));
        // Read by the lambda on each request, so setting it to false later lets page 2 through
        // without changing the handler.
        var down = true;
        // The lambda returns a failed task for a request whose query is exactly ?page=2 while down
        // is true, and a completed task for anything else.
        ApiService.UseHandlerForTests(new Gate(r => down && r.RequestUri!.Query == "?page=2"
            ? Task.FromException(new HttpRequestException("server down")) : Task.CompletedTask));
        // Leaving for Credits and coming back opens Invoices again, so it reads the eleven
        // invoices now on the server.
        await Open<CreditsPage>(Main.BtnCredits);
        var paged = await Open<InvoicePage>(Main.BtnInvoices);
        await Until(() => paged.BtnNext.IsEnabled);
        Click(paged.BtnNext);
        await Until(() => paged.TxtError.IsVisible);
        // The failed request leaves the first page shown and Next still enabled.
        Assert.StartsWith("Page 1 of 2", paged.TxtPage.Text);
        Assert.True(paged.BtnNext.IsEnabled);
        down = false;
        Click(paged.BtnNext);
        await Until(() => paged.TxtPage.Text!.StartsWith("Page 2 of 2"));
        // Eleven invoices at ten a page give two pages, and the second holds only the last one
        // added, 9100 + 8.
        Assert.Equal(9108L, Assert.Single((IEnumerable<InvoiceEntry>)paged.InvoiceGrid.ItemsSource!).id);
    }

    // The sidebar's service check: "none" and "inactive" stop a page with their own text and lead to
    // Services, which re-reads the status; anything else lets the page open.
    [AvaloniaTheory]
    [InlineData("none", "start your 30-day free trial")]
    [InlineData("inactive", "subscribe service")]
    [InlineData("active", null)]
    public async Task SidebarServiceCheck(string status, string? says)
    {
        await SignInAsManager(status);
        // Waiting for the restaurant name shows the main window has finished loading before the
        // sidebar is used.
        await Until(() => Main.TxtRestaurantName.Text == "Harbour Kitchen");
        await Settle();
        Click(Main.BtnTables);
        // The active case has no dialog; Tables opens at once.
        if (says == null)
        {
            await Until(() => Main.ContentArea.Content is TablesPage);
            return;
        }

        var dlg = await Dialog<ConfirmDialog>();
        Assert.Contains(says, dlg.TxtMessage.Text);
        // The dashboard stays in place behind the dialog, so the blocked page never opened.
        Assert.IsType<DashboardPage>(Main.ContentArea.Content);
        Click(dlg.BtnYes);
        // No button is passed because the dialog's Yes already moved to Services; this only waits
        // for that page.
        var services = await Open<ServicesPage>(null);
        await Until(() => !services.TxtLoading.IsVisible);
        // The inactive panel is shown only when the status is inactive, not when it is none.
        Assert.Equal(status == "inactive", services.PanelInactive.IsVisible);

        // Once the service runs, Services reads the status again and the page opens.
        await SetService("active");
        var again = await Open<ServicesPage>(Main.BtnServices);
        await Until(() => !again.TxtLoading.IsVisible);
        await Settle();
        Click(Main.BtnTables);
        await Until(() => Main.ContentArea.Content is TablesPage);
    }

    // ── helpers ──

    async Task SignInAsManager(string service)
    {
        // Made before the server and sign-in start, so windows opened from here on are built
        // through its wrapped windowing platform.
        _seams = new Seams();
        await StartStub(service);
        await SignIn();
    }

    /// <summary>
    /// Reads server state under the same lock that the tests take when they change it.
    /// </summary>
    bool StandIn(Func<StubState, bool> check) { lock (Stub.State.Gate) return check(Stub.State); }
    /// <summary>
    /// Null when no account has that username, as happens after a removal.
    /// </summary>
    Account? Account(string username) { lock (Stub.State.Gate) return Stub.State.Accounts.FirstOrDefault(a => a.username == username); }
    /// <summary>
    /// Example: a busy_until 61.5 minutes from now, checked against 60, differs by 1.5 and passes,
    /// while a null time never does.
    /// </summary>
    static bool Near(DateTime? at, int minutes) => at is { } t && Math.Abs((t - DateTime.UtcNow.AddMinutes(minutes)).TotalMinutes) < 2;

    /// <summary>
    /// With a null button nothing is clicked and the current content is only waited for; a page
    /// counts as shown once it has visual children.
    /// </summary>
    async Task<T> Open<T>(Button? nav) where T : Control
    {
        if (nav != null) Click(nav);
        await Until(() => Main.ContentArea.Content is T page && page.GetVisualDescendants().Any());
        return (T)Main.ContentArea.Content!;
    }

    /// <summary>
    /// Waits for a dialog of this type that has at least one button, then expects exactly one; two
    /// open at once would throw.
    /// </summary>
    async Task<T> Dialog<T>() where T : Control
    {
        await Until(() => All<T>(Main).Any(d => All<Button>(d).Any()));
        return All<T>(Main).Single();
    }

    /// <summary>
    /// Zero or several matches both keep the wait going, so this returns only once one button is
    /// left to click.
    /// </summary>
    async Task<Button> One(Func<IEnumerable<Button>> find)
    {
        await Until(() => find().Count() == 1);
        return find().Single();
    }

    async Task Closed<T>() where T : Control => await Until(() => !All<T>(Main).Any());

    /// <summary>
    /// The first box is the name and the second the capacity; leaving capacity null keeps the
    /// second box as it is.
    /// </summary>
    async Task SaveTable(Button open, string name, string? capacity = null)
    {
        Click(open);
        var dlg = await Dialog<TableDialog>();
        var boxes = Boxes(dlg);
        boxes[0].Text = name;
        if (capacity != null) boxes[1].Text = capacity;
        Click(ButtonIn(dlg, "Save"));
        await Closed<TableDialog>();
    }

    /// <summary>
    /// The radio buttons and the button to press are found by name, and Single throws if a name is
    /// missing.
    /// </summary>
    async Task Rush(Button open, string press, params string[] choose)
    {
        Click(open);
        var dlg = await Dialog<TakeawayRushDialog>();
        foreach (var name in choose) All<RadioButton>(dlg).Single(r => r.Name == name).IsChecked = true;
        // Waiting for the dialog to close makes the next step see the page after its answer.
        Click(All<Button>(dlg).Single(b => b.Name == press));
        await Closed<TakeawayRushDialog>();
    }

    async Task AddStaff(StaffPage page, string add, string name, string username)
    {
        Click(ButtonIn(page, add));
        var dlg = await Dialog<StaffFormDialog>();
        var boxes = Boxes(dlg);
        (boxes[0].Text, boxes[1].Text, boxes[2].Text) = (name, username, username + "-pass");
        Click(ButtonIn(dlg, "Create"));
        await Closed<StaffFormDialog>();
    }

    /// <summary>
    /// Only visible buttons tagged with that member count, so the rows of other accounts and hidden
    /// buttons are ignored.
    /// </summary>
    static IEnumerable<Button> Row(StaffPage page, string username) =>
        All<Button>(page).Where(b => b.Tag is StaffMember m && m.username == username && b.IsEffectivelyVisible);

    /// <summary>
    /// Each visible Remove button carries its member in Tag, which gives the removable accounts.
    /// </summary>
    static IEnumerable<StaffMember> Removable(StaffPage page) =>
        All<Button>(page).Where(b => b.Content as string == "Remove" && b.IsEffectivelyVisible).Select(b => (StaffMember)b.Tag!);

    static IEnumerable<T> All<T>(Visual v) => v.GetVisualDescendants().OfType<T>();
    // A dialog's own text boxes, not the one inside the ComboBox's template.
    static List<TextBox> Boxes(Visual v) => All<TextBox>(v).Where(t => t.TemplatedParent == null).ToList();
    /// <summary>
    /// Matches the text content exactly and requires a tag of the given type, so unrelated buttons
    /// with the same text are left out.
    /// </summary>
    static IEnumerable<Button> Tagged<T>(Visual v, string content) =>
        All<Button>(v).Where(b => b.Content as string == content && b.Tag is T && b.IsEffectivelyVisible);

    public override async Task DisposeAsync()
    {
        // The base clean-up runs first, and the Avalonia services are put back after it.
        await base.DisposeAsync();
        _seams?.Dispose();
    }

    // What a headless window can't do, through Avalonia's own service locator: a save picker that
    // writes where the test reads, and a launcher that notes each address it is asked to open.
    sealed class Seams : IDisposable
    {
        /// <summary>
        /// Appended under its own lock by Record when the launcher is called.
        /// </summary>
        public readonly List<Uri> Opened = new();
        /// <summary>
        /// A temporary folder made for each Seams, so no two tests read the same saved file.
        /// </summary>
        readonly string _saved = Path.Combine(Directory.CreateTempSubdirectory("saved").FullName, "saved.png");
        /// <summary>
        /// The real windowing platform, captured before any rebinding; it is used as the forwarding
        /// target and is bound again on Dispose.
        /// </summary>
        readonly object _windowing = Service(typeof(IWindowingPlatform))!;

        public Seams()
        {
            // LaunchUriAsync records the address and reports success; any other launcher call
            // returns a task of false.
            var launcher = Fake.Of<ILauncher>((m, a) => m.Name == nameof(ILauncher.LaunchUriAsync)
                ? Task.FromResult(Record((Uri)a![0]!)) : Task.FromResult(false));
            // OpenWriteAsync creates or truncates the temporary file and hands its stream to the
            // page; any other file member returns null.
            var file = Fake.Of<IStorageFile>((m, _) => m.Name == nameof(IStorageFile.OpenWriteAsync)
                ? Task.FromResult<Stream>(File.Create(_saved)) : null);
            // Any save-picker request gets the same file back, whatever options the page asks for.
            var picker = Fake.Of<IStorageProvider>((m, _) => m.Name == nameof(IStorageProvider.SaveFilePickerAsync)
                ? Task.FromResult<IStorageFile?>(file) : null);
            // The factory hands out the same picker on every call.
            Bind<IStorageProviderFactory>(Fake.Of<IStorageProviderFactory>((_, _) => picker));
            Bind<IWindowingPlatform>(Fake.Of<IWindowingPlatform>((m, a) =>
            {
                // Every call goes to the real platform first; only the windows it creates are
                // wrapped further.
                var made = Forward(_windowing, m, a);
                // Each window answers the launcher feature itself and passes everything else on.
                return made is IWindowImpl window
                    ? Fake.Of<IWindowImpl>((wm, wa) => wm.Name == nameof(IOptionalFeatureProvider.TryGetFeature)
                        && (Type)wa![0]! == typeof(ILauncher) ? launcher : Forward(window, wm, wa))
                    : made;
            }));
        }

        bool Record(Uri uri)
        {
            lock (Opened) Opened.Add(uri);
            // Returning true lets the page treat the launch as done.
            return true;
        }

        // What the page saved so far; null while there is nothing to read yet.
        public byte[]? Saved()
        {
            // An IOException while the page still holds the file open also gives null, so a
            // polling caller simply tries again.
            try { return File.Exists(_saved) ? File.ReadAllBytes(_saved) : null; }
            catch (IOException) { return null; }
        }

        public void Dispose()
        {
            // The real windowing platform goes back and the factory is bound to null, so later
            // tests do not build windows through this instance.
            Bind<IWindowingPlatform>((IWindowingPlatform)_windowing);
            Bind<IStorageProviderFactory>(null);
        }

        static object? Forward(object target, MethodInfo m, object?[]? a)
        {
            // The call's own exception is rethrown with its first stack trace instead of the
            // reflection wrapper; the trailing throw is never reached and only ends the method.
            try { return m.Invoke(target, a); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException!); throw; }
        }

        // AvaloniaLocator's registration is not in Avalonia's reference assemblies; each test has its own.
        static object Locator => typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;

        /// <summary>
        /// Finds GetService(Type) on the locator by reflection and asks it for the registered
        /// implementation.
        /// </summary>
        static object? Service(Type type) => Locator.GetType().GetMethod("GetService", [typeof(Type)])!.Invoke(Locator, [type]);

        /// <summary>
        /// The same as calling Bind&lt;T&gt;().ToConstant(value) on the mutable locator, done by
        /// reflection.
        /// </summary>
        static void Bind<T>(T? value) where T : class
        {
            var helper = Locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(T)).Invoke(Locator, null)!;
            helper.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(T)).Invoke(helper, [value]);
        }
    }
}
