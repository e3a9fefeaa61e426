using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DMenuItem = ManagerDesktop.Models.MenuItem;
using DCategory = ManagerDesktop.Models.Category;

namespace ManagerDesktop.Ava.Pages
{
    public partial class MenuPage : UserControl
    {
        // What's on the server, as last loaded.
        private List<DMenuItem> _serverItems = new();
        private List<DCategory> _serverCats  = new();
        // What's shown: the server state with the local edits overlaid.
        private List<MenuItemVM> _items = new();
        private List<CategoryVM> _cats  = new();
        private string _tab = "items";
        // "Edit" only opens the menu for changes, so nobody edits a dish by accident.
        private bool _editing;
        private readonly MenuChanges _changes = new MenuChanges();
        private bool _saving;
        private bool _justSaved;
        // Server thumbnails by URL, kept across rebuilds.
        private readonly Dictionary<string, Task<Avalonia.Media.Imaging.Bitmap>> _photos = new();
        // Thumbnails of photos waiting to be saved, by the photo itself, so
        // version 2 of a file an operator swaps in never reuses version 1.
        private readonly ConditionalWeakTable<MenuPhoto, Task<Avalonia.Media.Imaging.Bitmap>> _heldPhotos = new();

        // A cashier marks dishes sold out; that's their whole job on this
        // screen, so the rest of the editing UI is hidden from them.
        private static bool IsCashier => AuthService.CurrentUser?.role == "cashier";

        public MenuPage()
        {
            InitializeComponent();
            if (IsCashier)
            {
                BtnCatsTab.IsVisible  = false;
                BtnItemsTab.IsVisible = false;   // only one panel exists for cashiers
            }
            // Applies the initial mode before any data arrives, so the Edit/Delete columns start
            // hidden.
            ShowMode();
            // Remembers the drag-resized column widths.
            ColumnDividers.Attach(GridItems, "menu.items");
            ColumnDividers.Attach(GridCats, "menu.categories");
            // A dish flipped on another device shows up here immediately.
            // Refetch on (re)connect too, so a change made while the
            // connection was down shows up.
            void OnSoldOut(IReadOnlyList<SoldOutChange> changes) => Dispatcher.UIThread.Post(() => ApplySoldOut(changes));
            void OnConnected() => Dispatcher.UIThread.Post(async () => await Load());
            WsService.OnMenuSoldOutChanged += OnSoldOut;
            WsService.OnConnected += OnConnected;
            // Unhooks from the WsService events when the page leaves the visual tree, so a removed
            // page stops receiving them.
            DetachedFromVisualTree += (_, __) =>
            {
                WsService.OnMenuSoldOutChanged -= OnSoldOut;
                WsService.OnConnected -= OnConnected;
            };
            // Load catches its own failures, so the task is not awaited here.
            _ = Load();
        }

        /// <summary>
        /// Take over the sold-out state of the given dishes without reloading
        /// the rows.
        /// </summary>
        private void ApplySoldOut(IReadOnlyList<SoldOutChange> changes)
        {
            foreach (var change in changes) TakeSoldOut(change.id, change);
        }

        private void TakeSoldOut(string id, SoldOutChange state)
        {
            // The loaded copy is patched as well as the row, so the next Render keeps the new
            // state. An id not in the loaded menu changes nothing.
            var server = _serverItems.FirstOrDefault(i => i.id == id);
            if (server != null)
            {
                server.sold_out            = state.sold_out;
                server.sold_out_until      = state.sold_out_until;
                server.sold_out_rest_of_day = state.sold_out_rest_of_day;
            }
            _items.FirstOrDefault(i => i.id == id)?.SetSoldOut(state);
        }

        private Visual Owner => this;

        /// <summary>
        /// True while the grid holds edits nobody has saved.
        /// </summary>
        public bool HasUnsavedChanges => _changes.Any;

        // ---------------------------------------------------------------
        // Load
        // ---------------------------------------------------------------

        private async Task Load()
        {
            try
            {
                await ApiService.GetRestaurant();
                var cats  = await ApiService.GetCategories() ?? new List<DCategory>();
                var items = await ApiService.GetMenuItems() ?? new List<DMenuItem>();
                _serverCats  = cats;
                _serverItems = items;
                // URL-keyed fetches are dropped on every load so each one is refetched. The shared
                // cache keeps only the URLs this menu still uses.
                _photos.Clear();
                MenuThumbnails.KeepOnly(items
                    .Where(i => !string.IsNullOrEmpty(i.image_url))
                    .Select(i => PhotoUrl(i.image_url)));
                Render();
            }
            catch { /* keep what's on screen */ }
        }

        private void Render()
        {
            // The grid shows the server menu with the unsaved edits laid over it.
            var items = _changes.ShownItems(_serverItems);
            // Categories are built first because each dish row looks up its category name in
            // _cats. ItemCount counts the shown dishes, pending ones included.
            _cats = _changes.ShownCategories(_serverCats)
                .Select(c => new CategoryVM
                {
                    id = c.id, name = c.name, sort_order = c.sort_order,
                    ItemCount = items.Count(i => i.category_id == c.id),
                }).ToList();

            // A dish with no category, or one whose category is pending deletion, shows
            // "Uncategorised".
            _items = items
                .Select(i => new MenuItemVM
                {
                    id = i.id, name = i.name, description = i.description,
                    price = i.price, image_url = i.image_url, available = i.available,
                    category_id = i.category_id, sort_order = i.sort_order,
                    sold_out = i.sold_out, sold_out_until = i.sold_out_until,
                    sold_out_rest_of_day = i.sold_out_rest_of_day,
                    CategoryName = _cats.FirstOrDefault(c => c.id == i.category_id)?.name ?? "Uncategorised",
                })
                .ToList();
            foreach (var item in _items) ShowPhoto(item);

            TxtSub.Text = IsCashier
                ? "Mark a dish sold out for 4 hours, for the rest of today, or until you turn it back on. Customers see it greyed out."
                : $"{_items.Count} items · {_cats.Count} categories";
            ApplyFilter();
            GridCats.ItemsSource = _cats;
            ShowAllButtons();
        }

        // A row's thumbnail comes from whichever photo it'll have: one
        // waiting to be saved, else the server's.
        private static string PhotoUrl(string imageUrl)
            => ApiService.BaseUrl + imageUrl;

        private void ShowPhoto(MenuItemVM row)
        {
            Task<Avalonia.Media.Imaging.Bitmap> photo;
            // A pending photo's thumbnail is built off the UI thread. It is cached per photo
            // object, so reopening the dialog or re-rendering never rebuilds it.
            if (_changes.Photos.TryGet(row.id, out var pending))
                photo = _heldPhotos.GetValue(pending, p => Task.Run(() => MenuThumbnails.Make(p.Bytes)));
            else if (!string.IsNullOrEmpty(row.image_url))
            {
                var url = PhotoUrl(row.image_url);
                // At most one fetch per URL between loads, however often the grid is rebuilt.
                if (!_photos.TryGetValue(url, out photo)) _photos[url] = photo = MenuThumbnails.Fetch(url);
                // Show what the thumbnail cache already holds while the fetch runs.
                row.Thumbnail = MenuThumbnails.Known(url);
            }
            else return;

            // An already finished task is shown at once. Otherwise the row fills in when the task
            // completes.
            if (photo.IsCompletedSuccessfully) row.Thumbnail = photo.Result;
            else _ = ShowWhenDrawn(row, photo);
        }

        private static async Task ShowWhenDrawn(MenuItemVM row, Task<Avalonia.Media.Imaging.Bitmap> photo)
        {
            // A failed load leaves Thumbnail as it was. When that is null, the cell shows Initial
            // instead.
            try { row.Thumbnail = await photo; } catch { /* no photo, no swatch */ }
        }

        // Whether "All Sold Out" / "All In Stock" have anything to act on.
        private void ShowAllButtons()
        {
            // Both buttons are off while saving or before any dish has loaded.
            BtnAllSoldOut.IsEnabled = BtnAllInStock.IsEnabled =
                !_saving && _serverItems.Count > 0;
        }

        // ---------------------------------------------------------------
        // Items
        // ---------------------------------------------------------------

        private void ApplyFilter()
        {
            // Matching is a case-insensitive substring test on the trimmed query, so "  Soup "
            // finds "Tomato Soup". An empty query binds _items itself.
            var q = (TxtSearch.Text ?? "").Trim().ToLower();
            GridItems.ItemsSource = string.IsNullOrEmpty(q)
                ? _items
                : _items.Where(i => i.name.ToLower().Contains(q)).ToList();
        }

        private void OnSearch(object? s, Avalonia.Controls.TextChangedEventArgs e) => ApplyFilter();

        // ---------------------------------------------------------------
        // Edit mode
        // ---------------------------------------------------------------

        private void OnEditMode(object? s, RoutedEventArgs e)
        {
            _editing = true;
            _justSaved = false;
            TxtSaveError.IsVisible = false;
            ShowMode();
        }

        private void OnCancelEdits(object? s, RoutedEventArgs e)
        {
            // Cancel is ignored mid-save, since the save run is still draining _changes.
            if (_saving) return;
            _changes.Clear();
            _editing = false;
            TxtSaveError.IsVisible = false;
            Render();
            ShowMode();
        }

        private async void OnSaveEdits(object? s, RoutedEventArgs e) => await SaveEdits();

        private void ShowMode()
        {
            // A cashier never gets edit mode, whatever _editing holds.
            var editing = _editing && !IsCashier;
            BtnEditMode.IsVisible     = !IsCashier && !editing;
            BtnEditMode.Content       = _justSaved ? "✓ Saved" : "Edit";
            BtnAdd.IsVisible          = BtnCancel.IsVisible = BtnSave.IsVisible = editing;
            BtnAdd.IsEnabled = BtnCancel.IsEnabled = BtnSave.IsEnabled = !_saving;
            BtnSave.Content           = _saving ? "Saving…" : "Save";
            // The Edit / Delete column appears only in edit mode.
            GridItems.Columns[^1].IsVisible = editing;
            GridCats.Columns[^1].IsVisible  = editing;
            ShowAllButtons();
        }

        /// <summary>
        /// Push the edits up: deletions first, then the category changes (a new
        /// category a new dish lands in has to exist before the dish can point
        /// at it), then the dish changes, then photos. A failure stops the run
        /// and keeps what's still unsaved, so nothing is half-applied silently.
        /// </summary>
        private async Task SaveEdits()
        {
            // Guards against a second Save starting while the first is still awaiting, since the
            // button click handler is async void.
            if (_saving) return;
            _saving = true;
            TxtSaveError.IsVisible = false;
            ShowMode();
            try
            {
                // Each id is dropped from the pending set only after the server call returns. A
                // failure part-way leaves the rest pending for the next Save. The ToList snapshot
                // lets the loop remove from the set it walks.
                foreach (var id in _changes.DeletedItems.ToList())
                {
                    await ApiService.DeleteMenuItem(id);
                    _serverItems.RemoveAll(i => i.id == id);
                    _changes.DeletedItems.Remove(id);
                }
                foreach (var id in _changes.DeletedCategories.ToList())
                {
                    await ApiService.DeleteCategory(id);
                    _serverCats.RemoveAll(c => c.id == id);
                    // Dishes in a deleted category are uncategorised in the local copy too, so the
                    // rebuilt grid shows them as "Uncategorised" without waiting for a reload.
                    foreach (var orphan in _serverItems.Where(i => i.category_id == id))
                        orphan.category_id = null;
                    _changes.DeletedCategories.Remove(id);
                }
                foreach (var (id, category) in _changes.Categories.All)
                {
                    if (MenuChanges.IsNew(id))
                    {
                        // Given throws when the create call returns no id, which sends the run to
                        // the catch with the remaining edits still pending.
                        var saved = Given((await ApiService.CreateCategory(category.Body))?.id);
                        _serverCats.Add(category.ApplyTo(saved));
                        // _changes learns the server id of the new category before any dish
                        // changes are sent.
                        _changes.CategorySaved(id, saved);
                    }
                    else
                    {
                        await ApiService.UpdateCategory(id, category.Body);
                        var i = _serverCats.FindIndex(c => c.id == id);
                        if (i >= 0) _serverCats[i] = category.ApplyTo(id);
                        _changes.Categories.Remove(id);
                    }
                }
                foreach (var (id, dish) in _changes.Items.All)
                {
                    if (MenuChanges.IsNew(id))
                    {
                        var saved = Given((await ApiService.CreateMenuItem(dish.Body))?.id);
                        _serverItems.Add(dish.ApplyTo(new DMenuItem { id = saved }));
                        // This runs before the photo loop, so photo uploads come after the dish
                        // creates.
                        _changes.DishSaved(id, saved);
                    }
                    else
                    {
                        await ApiService.UpdateMenuItem(id, dish.Body);
                        var index = _serverItems.FindIndex(i => i.id == id);
                        // An edit is applied over the loaded copy of the dish rather than a fresh
                        // object, unlike a create.
                        if (index >= 0) _serverItems[index] = dish.ApplyTo(_serverItems[index]);
                        _changes.Items.Remove(id);
                    }
                }
                foreach (var (id, photo) in _changes.Photos.All)
                {
                    var url = await ApiService.UploadMenuItemImage(id, photo.Bytes, photo.FileName);
                    if (!string.IsNullOrEmpty(url))
                    {
                        var dish = _serverItems.FirstOrDefault(i => i.id == id);
                        if (dish != null) dish.image_url = url;
                        // Seeds the thumbnail cache under the URL the server returned, so after
                        // the reload the row can show the locally built thumbnail while the fetch
                        // runs.
                        if (_heldPhotos.TryGetValue(photo, out var held) && held.IsCompletedSuccessfully)
                            MenuThumbnails.Put(PhotoUrl(url), held.Result);
                    }
                    _changes.Photos.Remove(id);
                }
            }
            catch (Exception e)
            {
                // On failure, edit mode stays on. Render shows what did get saved, with the
                // still-pending edits laid over it.
                _saving = false;
                TxtSaveError.Text = e.Message;
                TxtSaveError.IsVisible = true;
                Render();
                ShowMode();
                return;
            }
            _saving = false;
            _editing = false;
            _justSaved = true;
            await Load();
            // Runs after the reload so the button reads "✓ Saved" with edit mode already off.
            ShowMode();
            // Long enough to notice; a screen left sitting on "✓ Saved" just
            // reads as stale.
            DispatcherTimer.RunOnce(() => { _justSaved = false; ShowMode(); }, TimeSpan.FromSeconds(2));
        }

        /// <summary>A create call only hands back an id on success; anything else must stop the save run.</summary>
        private static string Given(string? id)
            => !string.IsNullOrEmpty(id)
                ? id!
                : throw new InvalidOperationException("Failed to save");

        // ---------------------------------------------------------------
        // Tabs
        // ---------------------------------------------------------------

        private void OnItemsTab(object? s, RoutedEventArgs e)
        {
            _tab = "items";
            PanelItems.IsVisible = true;
            PanelCats.IsVisible  = false;
            SetTabActive(BtnItemsTab, true);
            SetTabActive(BtnCatsTab,  false);
            BtnAdd.Content = "+ Add Item";
        }

        private void OnCatsTab(object? s, RoutedEventArgs e)
        {
            _tab = "cats";
            PanelItems.IsVisible = false;
            PanelCats.IsVisible  = true;
            SetTabActive(BtnCatsTab,  true);
            SetTabActive(BtnItemsTab, false);
            BtnAdd.Content = "+ Add Category";
        }

        private static void SetTabActive(Button btn, bool active)
        {
            // Swaps between "accent" and "ghost". The Contains check keeps a class from being
            // added twice.
            btn.Classes.Remove(active ? "ghost" : "accent");
            if (!btn.Classes.Contains(active ? "accent" : "ghost"))
                btn.Classes.Add(active ? "accent" : "ghost");
        }

        // ---------------------------------------------------------------
        // Add button
        // ---------------------------------------------------------------

        private async void OnAdd(object? s, RoutedEventArgs e)
        {
            if (_saving) return;
            if (_tab == "items") await OpenItemDialog(null);
            else                 await OpenCatDialog(null);
        }

        // ---------------------------------------------------------------
        // Item dialog
        // ---------------------------------------------------------------

        private async void OnEditItem(object? s, RoutedEventArgs e)
        {
            if (_saving) return;
            if (s is Button { Tag: MenuItemVM item }) await OpenItemDialog(item);
        }

        private async void OnDeleteItem(object? s, RoutedEventArgs e)
        {
            if (_saving) return;
            if (s is Button { Tag: DMenuItem item } &&
                await MessageDialog.Confirm(Owner, $"Delete \"{item.name}\"?", "Confirm"))
            {
                // Deleting only records a pending change. Nothing reaches the server until Save.
                _changes.DeleteDish(item.id);
                Render();
            }
        }

        // ---------------------------------------------------------------
        // Sold out / in stock
        // ---------------------------------------------------------------

        // The dialog picks the new sold-out state. It takes effect on its own,
        // so it works whether or not the staff are in edit mode (it's the one
        // thing a cashier may do here).
        private async void OnSetSoldOut(object? s, RoutedEventArgs e)
        {
            // Only rows with IsSaved set can be marked sold out. The cell button is also disabled
            // for the rest.
            if (Owner == null || !(s is Button { Tag: MenuItemVM { IsSaved: true } item })) return;
            var dlg = new SoldOutDialog(item);
            // The change goes straight onto the row rather than into _changes, so Cancel never
            // reverts it.
            if (await dlg.ShowDialog<bool>(Owner) && dlg.Saved != null) TakeSoldOut(item.id, dlg.Saved);
        }

        private async void OnAllSoldOut(object? s, RoutedEventArgs e) => await AskAll(false);

        private async void OnAllInStock(object? s, RoutedEventArgs e) => await AskAll(true);

        private async Task AskAll(bool inStock)
        {
            // Nothing to do until the menu has loaded and saved dishes exist.
            if (Owner == null || _saving || _serverItems.Count == 0) return;
            // The dialog sees only dishes loaded from the server, never pending additions.
            var dlg = new SoldOutAllDialog(_serverItems, inStock);
            if (await dlg.ShowDialog<bool>(Owner) && dlg.Saved != null) ApplySoldOut(dlg.Saved);
        }

        // ---------------------------------------------------------------
        // Category dialog
        // ---------------------------------------------------------------

        private async void OnEditCat(object? s, RoutedEventArgs e)
        {
            if (_saving) return;
            if (s is Button { Tag: CategoryVM c }) await OpenCatDialog(c);
        }

        private async void OnDeleteCat(object? s, RoutedEventArgs e)
        {
            if (_saving) return;
            if (s is Button { Tag: DCategory cat } &&
                await MessageDialog.Confirm(Owner, $"Delete category \"{cat.name}\"? Items will be uncategorised.", "Confirm"))
            {
                _changes.DeleteCategory(cat.id);
                Render();
            }
        }

        // ---------------------------------------------------------------
        // Dialog plumbing
        //
        // Nothing here saves anything: the dialogs hand back what the operator
        // typed, the edit becomes a pending change on this screen, and "Save"
        // is what sends it.
        // ---------------------------------------------------------------

        private async Task OpenItemDialog(MenuItemVM? item)
        {
            if (Owner == null) return;
            // What the photo slot should open on: a photo waiting to be saved,
            // else the one the server has.
            MenuPhoto? photo = null;
            if (item != null) _changes.Photos.TryGet(item.id, out photo);
            var dlg = new MenuItemDialog(_cats, item, photo);
            if (!await dlg.ShowDialog<bool>(Owner) || dlg.Dish == null) return;

            // A new id for a new dish, so an edit and an add made since the
            // last Save count as different things.
            var id = item?.id ?? _changes.NextNewId();
            // The server copy is null for a new dish.
            _changes.PutDish(id, dlg.Dish, _serverItems.FirstOrDefault(i => i.id == id));
            if (dlg.Photo != null) _changes.Photos.Put(id, dlg.Photo);
            Render();
        }

        private async Task OpenCatDialog(CategoryVM? cat)
        {
            if (Owner == null) return;
            var dlg = new CategoryDialog(cat);
            if (!await dlg.ShowDialog<bool>(Owner) || dlg.Change == null) return;

            // A new category gets a temporary id from the same counter as new dishes.
            var id = cat?.id ?? _changes.NextNewId();
            _changes.PutCategory(id, dlg.Change, _serverCats.FirstOrDefault(c => c.id == id));
            Render();
        }
    }
}
