/*
 * Drives the Menu page through MainWindow in a headless Avalonia session, against the server run
 * by Stub. Each UI test signs in, opens Menu from the sidebar, and then clicks, types and moves
 * the mouse as a user would. It checks both the grid's view models and the server's StubState.
 * Helpers find controls by walking logical or visual trees and poll with Until, because dialogs
 * open on the window's overlay layer and grids refill asynchronously. Edits made in edit mode stay
 * local until Save, so several tests check the server both before and after saving. The last three
 * facts check model and utility rules directly, with no window.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ManagerDesktop.Ava;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Ava.Pages;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using SkiaSharp;
using StubServer;
using Category = ManagerDesktop.Models.Category;
using MenuItem = ManagerDesktop.Models.MenuItem;
using Xunit;

namespace ManagerDesktop.Tests;

// The Menu page (M5, M6, M7) as MainWindow builds it, against the stand-in server.
public sealed class MenuJobsTests : JobsTestBase
{
    /// <summary>
    /// Casts whatever MainWindow's content area holds, so reading it while another page is shown
    /// throws InvalidCastException; it is re-read after each visit rather than cached.
    /// </summary>
    MenuPage Page => (MenuPage)Main.ContentArea.Content!;
    StubState Server => Stub.State;

    // Signs in through the sign-in window and opens Menu from the sidebar.
    async Task<MenuPage> OpenMenu(bool cashier = false)
    {
        // The stub starts with "active", as in the orders tests, before the sign-in window is
        // used.
        await StartStub("active");
        await SignIn(cashier);
        await Visit(Main.BtnMenu);
        return Page;
    }

    /// <summary>
    /// Waits only for the Menu button: the grid must have at least one row before tests look up
    /// dishes by name. Any other page is left to load on its own.
    /// </summary>
    async Task Visit(Button nav)
    {
        Click(nav);
        if (nav == Main.BtnMenu)
            await Until(() => Main.ContentArea.Content is MenuPage p && Rows(p).Any());
    }

    /// <summary>
    /// An ItemsSource that is still null, or of another type, yields an empty sequence, so Any() in
    /// a wait stays false instead of throwing.
    /// </summary>
    static IEnumerable<MenuItemVM> Rows(MenuPage p) => (p.GridItems.ItemsSource as IEnumerable<MenuItemVM>) ?? [];
    /// <summary>
    /// Single throws when no row, or more than one row, has that name, so a test fails at the
    /// lookup rather than acting on the wrong dish.
    /// </summary>
    MenuItemVM Row(string name) => Rows(Page).Single(r => r.name == name);

    // The dialog on top of the window's overlay, once it is there.
    async Task<T> Dialog<T>() where T : DialogBase
    {
        T? found = null;
        // The assignment inside the predicate keeps the match for the caller. LastOrDefault takes
        // the last dialog of type T in logical order, so a second dialog of the same type opened
        // over the first is the one found.
        await Until(() => (found = OverlayLayer.GetOverlayLayer(Main)!.GetLogicalDescendants().OfType<T>().LastOrDefault()) != null);
        return found!;
    }

    /// <summary>
    /// Matches only buttons whose Content is exactly that string; First throws if none is present
    /// yet, so call it only after the dialog is found.
    /// </summary>
    static Button ButtonIn(ILogical within, string label) =>
        within.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == label);

    /// <summary>
    /// Tests address boxes by position, so the boxes' order in each dialog's logical tree is part
    /// of what these tests depend on.
    /// </summary>
    static TextBox[] Boxes(ILogical within) => within.GetLogicalDescendants().OfType<TextBox>().ToArray();

    // A button drawn in a grid row, for the dish or category of that name.
    async Task<Button> RowButton(string name, Func<Button, bool> which)
    {
        Button? found = null;
        // Only effectively visible buttons count, so Edit and Delete cells that are hidden outside
        // edit mode keep the wait going. Each button is matched through its Tag, which holds
        // either a MenuItem or a Category.
        await Until(() => (found = Page.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.IsEffectivelyVisible && which(b)
                && (b.Tag is MenuItem m ? m.name == name : b.Tag is Category c && c.name == name))) != null);
        return found!;
    }

    async Task ClickRow(string name, string label) => Click(await RowButton(name, b => b.Content as string == label));

    [AvaloniaFact]
    public async Task CategoriesAreAddedRenamedAndDeletedTogetherOnSave()
    {
        var page = await OpenMenu();
        // Edit mode comes first: the row Edit and Delete buttons and BtnAdd act on the local copy
        // only from here.
        Click(page.BtnEditMode);
        Click(page.BtnCatsTab);

        Click(page.BtnAdd);
        var add = await Dialog<CategoryDialog>();
        Boxes(add)[0].Text = "Desserts";
        Boxes(add)[1].Text = "4";
        Click(ButtonIn(add, "OK"));

        await ClickRow("Drinks", "Edit");
        var edit = await Dialog<CategoryDialog>();
        Boxes(edit)[0].Text = "Cold Drinks";
        Click(ButtonIn(edit, "OK"));

        await ClickRow("Starters", "Delete");
        Click(ButtonIn(await Dialog<MessageDialogView>(), "Yes"));
        // The delete goes through a Yes confirmation, so the test waits for the categories grid to
        // drop Starters before checking the server.
        await Until(() => page.GridCats.ItemsSource is IEnumerable<CategoryVM> c && c.All(x => x.name != "Starters"));
        // Nothing has reached the server yet.
        Assert.Equal(["Starters", "Mains", "Drinks"], Server.Categories.Select(c => c.name));

        Click(page.BtnSave);
        // BtnEditMode showing again is the sign that Save finished and edit mode was left.
        await Until(() => page.BtnEditMode.IsVisible);
        Assert.False(page.TxtSaveError.IsVisible);
        // Sorted by sort_order, so the check covers the order as saved: Desserts was typed with 4
        // and comes after the two remaining categories.
        Assert.Equal(["Mains", "Cold Drinks", "Desserts"], Server.Categories.OrderBy(c => c.sort_order).Select(c => c.name));
        Assert.Equal("Uncategorised", Row("Tomato Soup").CategoryName);
    }

    [AvaloniaFact]
    public async Task DishesWithTypedPricesAreAddedEditedAndDeletedTogetherOnSave()
    {
        var page = await OpenMenu();
        Click(page.BtnEditMode);

        Click(page.BtnAdd);
        var add = await Dialog<MenuItemDialog>();
        var box = Boxes(add);
        box[0].Text = "Pancakes";
        // Three decimals for a two-decimal currency (usd) must be refused.
        box[2].Text = "8.999";
        Click(ButtonIn(add, "OK"));
        // Refused with the code's own words, and the dialog stays.
        Assert.Contains(add.GetLogicalDescendants().OfType<TextBlock>(),
            t => t.IsVisible && t.Text == CurrencyUtil.TypedProblem("8.999", "usd"));
        // A comma is taken as the decimal mark, so 8,95 is stored as 895 cents (checked after
        // Save).
        box[2].Text = "8,95";
        Click(ButtonIn(add, "OK"));
        await Until(() => Rows(page).Any(r => r.name == "Pancakes"));

        await ClickRow("Burger", "Edit");
        var edit = await Dialog<MenuItemDialog>();
        // Burger's 1250 cents come back into the price box as 12.50, in the currency's own
        // decimals.
        Assert.Equal("12.50", Boxes(edit)[2].Text);
        Boxes(edit)[2].Text = "13";
        Click(ButtonIn(edit, "OK"));

        await ClickRow("Lemonade", "Delete");
        Click(ButtonIn(await Dialog<MessageDialogView>(), "Yes"));
        await Until(() => Rows(page).All(r => r.name != "Lemonade"));
        Assert.Equal("$13.00", Row("Burger").PriceDisplay);
        // Before Save the row already shows $13.00 while the server still holds 1250: edits are
        // local until saved.
        Assert.Equal(1250u, Server.Items.Single(i => i.name == "Burger").price);

        Click(page.BtnSave);
        await Until(() => page.BtnEditMode.IsVisible);
        Assert.Equal(895u, Server.Items.Single(i => i.name == "Pancakes").price);
        Assert.Equal(1300u, Server.Items.Single(i => i.name == "Burger").price);
        Assert.DoesNotContain(Server.Items, i => i.name == "Lemonade");
    }

    [AvaloniaFact]
    public async Task ChosenPhotoIsMovedZoomedUploadedAndShownAsTheThumbnail()
    {
        var page = await OpenMenu();
        Click(page.BtnEditMode);
        await ClickRow("Green Curry", "Edit");
        var dish = await Dialog<MenuItemDialog>();

        // 1600 × 900, red left of x = 800, blue right of it.
        using var picture = new SKBitmap(1600, 900);
        using (var canvas = new SKCanvas(picture))
        {
            canvas.Clear(SKColors.Red);
            canvas.DrawRect(800, 0, 800, 900, new SKPaint { Color = SKColors.Blue });
        }
        // Encoded at full quality as PNG, so the pixel colours checked after the upload are not
        // blurred at the red/blue edge.
        var png = picture.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        // What Choose Image does once the file is picked (a file picker has no headless stand-in).
        var chosen = MenuPhotoCropDialog.Read(png, "curry.png")!;
        // Crop is private, so it is reached by reflection with the chosen photo and a null second
        // argument. Its Task is kept and awaited only after the crop dialog's OK, because it
        // completes once that dialog closes.
        var cropping = (Task)typeof(MenuItemDialog).GetMethod("Crop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(dish, [chosen, null])!;
        var crop = await Dialog<MenuPhotoCropDialog>();
        var stage = crop.GetLogicalDescendants().OfType<Canvas>().First();
        var zoom = crop.GetLogicalDescendants().OfType<Slider>().First();
        // Pointer positions are worked out from the stage's layout, so the stage must be arranged
        // and have a width first.
        await Until(() => stage.IsArrangeValid && stage.Bounds.Width > 0);
        // Headless input takes window coordinates, so stage points are translated into Main's
        // space.
        Point At(double x, double y) => stage.TranslatePoint(new Point(x, y), Main)!.Value;

        // Starts on the widest 4:3 part, (200, 0, 1200, 900). A drag 50 stage pixels left moves
        // the picture with it: 150 picture pixels at this zoom.
        Main.MouseDown(At(240, 180), MouseButton.Left);
        // The drag moves the part from x 200 to 350: at this zoom the frame is 400 stage pixels
        // across 1200 picture pixels, so 3 picture pixels per stage pixel, and 50 × 3 = 150.
        Main.MouseMove(At(190, 180));
        Main.MouseUp(At(190, 180), MouseButton.Left);
        // One wheel notch zooms by 1.2 about the pointer (a quarter into the frame), and the
        // slider follows; the slider zooms about the middle.
        Main.MouseWheel(At(140, 105), new Vector(0, 1));
        // The wheel point is a quarter into the frame, picture point (650, 225). At 1.2 the part
        // is 1000 × 750 and keeps that point a quarter in, giving (400, 37.5).
        Assert.Equal(1.2, zoom.Value, 3);
        // The slider zooms about the middle, (900, 412.5). At zoom 2 the part is 1200/2 = 600 by
        // 450, so it starts at 900 − 300 = 600 and 412.5 − 225 = 187.5, as asserted below.
        zoom.Value = 2;
        Click(ButtonIn(crop, "OK"));
        Assert.Equal(new PhotoPart(600, 187.5, 600, 450), crop.Part);
        await cropping;

        Click(ButtonIn(dish, "OK"));
        // The dialog's OK marks the page as changed, and the photo is uploaded only by Save.
        await Until(() => page.HasUnsavedChanges);
        Click(page.BtnSave);
        await Until(() => page.BtnEditMode.IsVisible && Row("Green Curry").Thumbnail != null);
        var stored = Server.Items.Single(i => i.id == "item-curry");
        // The row's photo is the one uploaded.
        Assert.Equal(stored.Image, await ApiService.FetchImageBytes(ApiService.BaseUrl + Row("Green Curry").image_url));
        // The uploaded photo is the chosen part: a third red on the left, blue after.
        using var uploaded = SKBitmap.Decode(stored.Image);
        Assert.Equal((600, 450), (uploaded.Width, uploaded.Height));
        // Red ends at picture x 800, which is 200 pixels into a part starting at 600. So x 100
        // must be red and x 400 blue.
        Assert.True(uploaded.GetPixel(100, 225).Red > 200 && uploaded.GetPixel(400, 225).Blue > 200);
    }

    [AvaloniaFact]
    public async Task DraggedColumnWidthsAreThereOnTheNextVisit()
    {
        var page = await OpenMenu();
        var category = await HeaderOf(page, "Category");
        // Once the page has its full width: a narrower grid squeezes the columns.
        await Until(() => category.Bounds.Width == 120);
        // The divider between Category (120) and Price (80), dragged 40 to the left.
        var at = category.TranslatePoint(new Point(category.Bounds.Width - 2, category.Bounds.Height / 2), Main)!.Value;
        Main.MouseDown(at, MouseButton.Left);
        Main.MouseMove(at - new Point(40, 0));
        Main.MouseUp(at - new Point(40, 0), MouseButton.Left);

        await Visit(Main.BtnOrders);
        // Leaving and coming back builds the grid again, so the widths read here must have been
        // kept from the drag: Category loses 40 and Price gains it.
        await Visit(Main.BtnMenu);
        // Headers that are not strings are keyed as an empty string.
        var columns = Page.GridItems.Columns.ToDictionary(c => c.Header as string ?? "", c => c.Width.Value);
        Assert.Equal(80, columns["Category"]);
        Assert.Equal(120, columns["Price"]);
    }

    async Task<DataGridColumnHeader> HeaderOf(MenuPage page, string name)
    {
        DataGridColumnHeader? found = null;
        // Headers with zero width are not laid out yet, so they are skipped until they are.
        await Until(() => (found = page.GridItems.GetVisualDescendants().OfType<DataGridColumnHeader>()
            .FirstOrDefault(h => h.Content as string == name && h.Bounds.Width > 0)) != null);
        return found!;
    }

    [AvaloniaFact]
    public async Task LeavingWithUnsavedChangesAsksFirst()
    {
        var page = await OpenMenu();
        Click(page.BtnEditMode);
        await ClickRow("Burger", "Delete");
        Click(ButtonIn(await Dialog<MessageDialogView>(), "Yes"));
        // Deleting Burger in edit mode is enough to make the page report unsaved changes.
        await Until(() => page.HasUnsavedChanges);

        Click(Main.BtnOrders);
        // The confirm dialog's No keeps the page. The test then waits for the overlay to empty and
        // checks that the same page instance is still shown.
        Click((await Dialog<ConfirmDialog>()).BtnNo);   // Stay
        await Until(() => OverlayLayer.GetOverlayLayer(Main)!.Children.Count == 0);
        Assert.Same(page, Main.ContentArea.Content);

        Click(Main.BtnOrders);
        Click((await Dialog<ConfirmDialog>()).BtnYes);  // Leave Without Saving
        await Until(() => Main.ContentArea.Content is OrdersPage);
        // Leaving without saving drops the local delete, so the server still lists Burger.
        Assert.Contains(Server.Items, i => i.name == "Burger");
    }

    [AvaloniaFact]
    public async Task CashierMarksADishSoldOutForEachLengthAndSeesOtherDevicesAtOnce()
    {
        var page = await OpenMenu(cashier: true);
        // A cashier only marks dishes sold out here.
        Assert.False(page.BtnEditMode.IsVisible);
        Assert.False(page.BtnCatsTab.IsVisible);

        var burger = Server.Items.Single(i => i.id == "item-burger");
        // The expected text is a Func because the four-hour line needs sold_out_until, which the
        // server sets only after the click.
        foreach (var (choice, shown) in new (string, Func<string>)[]
        {
            ("BtnFor4Hours", () => burger.sold_out_until is { } until ? "Sold out · until " + TimeZoneUtil.Format(until, "HH:mm") : ""),
            ("BtnRestOfToday", () => "Sold out · rest of today"),
            ("BtnIndefinitely", () => "Sold out · until turned back on"),
            ("BtnBackInStock", () => "In Stock"),
        })
        {
            // The sold-out cell is found by its soldoutcell class rather than by its text, since
            // the text changes with each choice.
            Click(await RowButton("Burger", b => b.Classes.Contains("soldoutcell")));
            var dlg = await Dialog<SoldOutDialog>();
            Click(dlg.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == choice));
            await Until(() => Row("Burger").SoldOutDisplay == shown());
            if (choice == "BtnFor4Hours")
                Assert.InRange(burger.sold_out_until!.Value, DateTime.UtcNow.AddHours(3.9), DateTime.UtcNow.AddHours(4));
        }
        // The loop ends on Back In Stock, so the server's flag must be clear.
        Assert.False(burger.sold_out);

        // Cancel does nothing while the choice is being saved: the dialog closes on the answer.
        var answer = new TaskCompletionSource();
        // The test handler holds every /sold-out request until answer completes; all other
        // requests pass at once.
        ApiService.UseHandlerForTests(new Gate(r => r.RequestUri!.AbsolutePath.EndsWith("/sold-out") ? answer.Task : Task.CompletedTask));
        Click(await RowButton("Burger", b => b.Classes.Contains("soldoutcell")));
        var saving = await Dialog<SoldOutDialog>();
        Click(saving.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "BtnIndefinitely"));
        Click(saving.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Cancel"));
        // After the page settles, the dialog is still in a visual tree, so Cancel did not close it
        // while the save was waiting.
        await Settle();
        Assert.NotNull(saving.GetVisualRoot());
        answer.SetResult();
        // Once the held request is answered, the dialog leaves the tree and the row shows sold
        // out.
        await Until(() => saving.GetVisualRoot() == null && Row("Burger").IsSoldOut);

        // Another device marks a dish sold out: the live connection shows it here at once.
        using var other = new HttpClient { BaseAddress = new Uri(Stub.BaseUrl) };
        // A second client signs in as another device, with force set, so the app's own session
        // keeps running alongside it.
        var signIn = await other.PostAsJsonAsync("/auth/login/desktop", new
        {
            email = "manager@example.com", password = "manager-pass", app_type = "windows",
            device_name = "other", device_id = "other-device", force = true,
        });
        var token = (await signIn.Content.ReadFromJsonAsync<LoginResponse>())!.token;
        other.DefaultRequestHeaders.Authorization = new("Bearer", token);
        (await other.PutAsJsonAsync("/admin/menu-items/item-curry/sold-out", new { length = "indefinitely" })).EnsureSuccessStatusCode();
        // The test does no reload here, so only a push from the server can update Green Curry's
        // row.
        await Until(() => Row("Green Curry").IsSoldOut);
    }

    [AvaloniaFact]
    public async Task AllDishesGoSoldOutAndBackInStockAtOnce()
    {
        var page = await OpenMenu();
        Click(page.BtnAllSoldOut);
        var all = await Dialog<SoldOutAllDialog>();
        all.GetLogicalDescendants().OfType<RadioButton>().Single(r => r.Name == "RbFor4Hours").IsChecked = true;
        Click(all.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "BtnAllConfirm"));
        // For four hours means timed sold out, so no row may carry the rest-of-day flag.
        await Until(() => Rows(page).All(r => r.IsSoldOut && !r.sold_out_rest_of_day));
        // Each stored item's end time must be more than 3.9 hours away.
        Assert.All(Server.Items, i => Assert.True(i.sold_out_until > DateTime.UtcNow.AddHours(3.9)));

        Click(page.BtnAllInStock);
        var back = await Dialog<SoldOutAllDialog>();
        // The same dialog type and the same confirm button serve the way back into stock.
        Click(back.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "BtnAllConfirm"));
        await Until(() => Rows(page).All(r => !r.IsSoldOut));
        Assert.All(Server.Items, i => Assert.False(i.sold_out));
    }

    // A sold-out time that has passed is in stock again; sold-out rows sort by when they return.
    [Fact]
    public void SoldOutRunsOutAtItsTime()
    {
        var now = DateTime.UtcNow;
        // Sold out with an end a minute in the past already reads as in stock.
        Assert.False(new MenuItem { sold_out = true, sold_out_until = now.AddMinutes(-1) }.IsSoldOut);
        // Sold out with no end time sorts after one that ends in four hours.
        Assert.True(new MenuItem { sold_out = true }.SoldOutSortKey > new MenuItem { sold_out = true, sold_out_until = now.AddHours(4) }.SoldOutSortKey);
    }

    [Fact]
    public void TypedPricesFollowTheCurrencysDecimals()
    {
        // A comma is a decimal mark too; three-decimal currencies take three.
        Assert.Equal(895, CurrencyUtil.ParseTyped("8,95", "usd"));
        // kwd has three decimals, so 1.25 is 1250 thousandths.
        Assert.Equal(1250, CurrencyUtil.ParseTyped("1.25", "kwd"));
        // Four decimals is more than kwd allows, so parsing gives null.
        Assert.Null(CurrencyUtil.ParseTyped("1.2345", "kwd"));
        // Formatting pads back to the currency's three decimals.
        Assert.Equal("1.250", CurrencyUtil.TypedText(1250, "kwd"));
    }

    // Column widths live in the data folder, which must stay under the user's data home even
    // before that folder exists (a fresh account), not land beside wherever the program started.
    [Fact]
    public void DataFolderIsUnderTheDataHomeEvenBeforeItExists()
    {
        var was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A fresh GUID names a folder that does not exist yet, the case under test.
        var home = Path.Combine(Path.GetTempPath(), "menu-data-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // The data folder must be AppPaths.FolderName directly under XDG_DATA_HOME.
        try { Assert.Equal(Path.Combine(home, AppPaths.FolderName), AppPaths.DataFolder()); }
        finally
        {
            // The earlier value is put back, because environment variables are process-wide and
            // other tests read them.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", was);
            // The delete is wrapped because the folder may never have been created.
            try { Directory.Delete(home, true); } catch { }
        }
    }
}
