using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using ManagerDesktop.Ava.Dialogs;

namespace ManagerDesktop.Ava.Pages
{
    /// <summary>
    /// Every order, a page at a time, as the server returns them together with the total.
    /// The paging is in the query, so a busy day is never downloaded whole.
    /// </summary>
    public partial class OrdersPage : UserControl
    {
        private readonly OrdersView _view;
        private bool _ready;

        /// <summary>The arrangement a fresh visit opens on — incomplete orders first.</summary>
        public const string DefaultSort = "incompleted_first";

        /// <summary>The arrangement "Go" and "Latest" switch to.</summary>
        public const string LatestSort = "newest_first";

        /// <summary>Every arrangement the sort box offers: the server's key and its label.</summary>
        public static readonly (string Key, string Label)[] SortKeys =
        {
            ("incompleted_first", "Incompleted First"),
            ("completed_first", "Completed First"),
            ("unpaid_first", "Unpaid First"),
            ("paid_first", "Paid First"),
            ("unprinted_first", "Kitchen Unprinted First"),
            ("printed_first", "Kitchen Printed First"),
            ("oldest_first", "Oldest First"),
            ("newest_first", "Newest First"),
        };

        /// <summary>Rows per page.</summary>
        private const int PageSize = 100;

        /// <summary>Rows the server says are matching — sent with each page, so the page
        /// does not download the whole list just to count it.</summary>
        private int _total;

        /// <summary>Of those, how many exist only in this computer's history.</summary>
        private int _localTotal;

        /// <summary>This page was built from this computer's history alone, because the
        /// server could not be reached. That is not the same as the server answering "no
        /// orders here", and the page says so instead of presenting the local copy as
        /// though it were the whole truth.</summary>
        private bool _offline;

        /// <summary>For abandoning a load that an <c>await</c> has left behind. Without it a
        /// slow load can finish after a newer one and draw over it.</summary>
        private int _latest;

        /// <summary>Orders with a print request still waiting for its answer.</summary>
        private readonly HashSet<string> _printBusy = new();

        /// <summary>For abandoning a "go" that an <c>await</c> has left behind — see <see cref="_latest"/>.</summary>
        private int _goSeq;

        /// <summary>Bring the "go" target into view on the next render.</summary>
        private bool _scrollToTarget;

        /// <summary>The earliest day the calendar offers: 90 days back, or the oldest order
        /// in this computer's history if that is older.</summary>
        private DateTime _floor;

        public OrdersPage() : this(new OrdersView()) { }

        public OrdersPage(OrdersView view)
        {
            _view = view;
            InitializeComponent();

            foreach (var (key, label) in SortKeys)
                CboSort.Items.Add(new ComboBoxItem { Content = label, Tag = key });
            // An unknown sort key gives FindIndex -1, and the Max turns that into the first entry.
            CboSort.SelectedIndex = System.Math.Max(0, Array.FindIndex(SortKeys, s => s.Key == _view.Sort));
            PickDay.SelectedDate = _view.Day;
            BtnGo.IsEnabled = _view.Day.HasValue;
            _floor = ServerFloor();
            SetBounds();
            // Set last, so the sort box and date picker changes made above reach no handler that
            // would load.
            _ready = true;

            OrderList.ContainerPrepared += (_, e) => MarkTarget(e.Container);

            // WebSocket events can be raised off the UI thread, so every reload is posted to it.
            // Each handler is a named local so the same delegate can be removed again.
            void onOrders(IReadOnlyCollection<string> ids) => Dispatcher.UIThread.Post(() => Load());
            WsService.OnOrdersChanged += onOrders;
            void onPrintJobs() => Dispatcher.UIThread.Post(() => Load());
            WsService.OnPrintJobsChanged += onPrintJobs;
            void onConnected() => Dispatcher.UIThread.Post(() => Load());
            WsService.OnConnected += onConnected;
            // The events are static, so they would otherwise keep a detached page alive and
            // reloading.
            DetachedFromVisualTree += (_, _) =>
            {
                WsService.OnOrdersChanged -= onOrders;
                WsService.OnPrintJobsChanged -= onPrintJobs;
                WsService.OnConnected -= onConnected;
            };

            // Both calls run without being awaited. Each one catches its own exceptions.
            _ = Load();
            _ = LoadFloor();
        }

        /// <summary>
        /// Never less than 1, so clamps have a valid range. Example: _total 0 or 100 gives 1 page,
        /// 101 gives 2, 250 gives 3.
        /// </summary>
        private int Pages => Math.Max(1, (_total + PageSize - 1) / PageSize);

        // ---- loading -------------------------------------------------------

        private async Task Load()
        {
            // The sort and page are captured before the await, so the check after it compares
            // against this request and the page number stays the one that was asked for.
            var mine = ++_latest;
            string sort = _view.Sort;
            int slot = _view.Page;
            try
            {
                var result = await OrderSearch.ReadPage(
                    AuthService.CurrentUser?.restaurant_id ?? 0, sort, slot, PageSize);
                if (mine != _latest) return;  // superseded while its query was out

                // A deep link can land past the end of what is showing — a filter changed, or
                // the list simply got shorter. Asking for an empty page would show "No orders
                // yet" over a list that is not empty, so the page goes to the last one that has
                // something in it instead.
                int last = Math.Max(0, (result.Total - 1) / PageSize);
                // Setting the page and loading again replaces this load. The nested call takes a
                // newer _latest, so this one only returns. It cannot loop, because the Max keeps
                // last at 0 or more and page 0 is never past it. Example: Total 250 gives last =
                // 2, so slot 5 becomes page 2; Total 0 gives last = 0.
                if (slot > last) { _view.Page = last; await Load(); return; }

                _total = result.Total;
                _localTotal = result.LocalTotal;
                _offline = result.ServerUnreachable;
                Render(result.Orders);
            }
            catch
            {
                // Never let the paging query crash the app — the list keeps whatever was
                // rendered last.
            }
        }

        private void Render(List<Order> rows)
        {
            OrderList.ItemsSource = rows;
            TxtEmpty.IsVisible = rows.Count == 0;

            // The pagers stay hidden at exactly 100 rows, since that is still a single page.
            bool paged = _total > PageSize;
            bool first = _view.Page == 0;
            bool last = _view.Page >= Pages - 1;

            PagerTop.IsVisible = PagerBottom.IsVisible = paged;
            ShowPageNumber();
            TxtPagesTop.Text = TxtPagesBottom.Text = $"of {Pages}";
            BtnFirstTop.IsEnabled = BtnFirstBottom.IsEnabled = !first;
            BtnPrevTop.IsEnabled = BtnPrevBottom.IsEnabled = !first;
            BtnNextTop.IsEnabled = BtnNextBottom.IsEnabled = !last;
            BtnLastTop.IsEnabled = BtnLastBottom.IsEnabled = !last;

            TxtCount.IsVisible = rows.Count > 0 || _offline;
            // Example: the third page (Page 2) with 37 rows reads "Orders 201–237 of 237."
            int start = _view.Page * PageSize + 1;
            string span = rows.Count > 0 ? $"Orders {start}–{start + rows.Count - 1} of {_total}. " : "";
            // Being offline takes precedence. The local-history wording only applies when the
            // server did answer.
            TxtCount.Text = _offline
                ? span + "The server did not answer, so this is the history on this computer — the newest orders may be missing or out of date."
                : _localTotal > 0
                    ? $"{span}{_localTotal} of them are from this computer's history, which the server no longer keeps."
                    : span + "The server keeps 90 days; older orders are on this computer.";

            // The flag is reset first, so only the render that follows a "go" scrolls.
            if (_scrollToTarget) { _scrollToTarget = false; BringTargetIntoView(); }
        }

        // ---- paging --------------------------------------------------------

        private void OnFirstPage(object? s, global::Avalonia.Interactivity.RoutedEventArgs e) => GoTo(0);
        private void OnPrevPage(object? s, global::Avalonia.Interactivity.RoutedEventArgs e) => GoTo(_view.Page - 1);
        private void OnNextPage(object? s, global::Avalonia.Interactivity.RoutedEventArgs e) => GoTo(_view.Page + 1);
        private void OnLastPage(object? s, global::Avalonia.Interactivity.RoutedEventArgs e) => GoTo(Pages - 1);

        private void GoTo(int page)
        {
            // Out-of-range requests are clamped. Landing on the current page does nothing, with no
            // reload and the target kept.
            page = Math.Clamp(page, 0, Pages - 1);
            if (page == _view.Page) return;
            _view.Page = page;
            // Moving to another page drops the highlighted "go" row and its note.
            ClearTarget();
            _ = Load();
        }

        // The page number is editable on both paginators, so the same text has to go to
        // both. Skipped while the box owns the focus — retyping it would eat the keystroke.
        private void ShowPageNumber()
        {
            string text = (_view.Page + 1).ToString();
            foreach (var box in new[] { BoxPageTop, BoxPageBottom })
                if (!box.IsKeyboardFocusWithin) box.Text = text;
        }

        // Enter goes to the number that was typed; losing focus without it puts the old one
        // back, so an absurd 9999 cannot sit there looking like a place the page went to.
        private void OnPageBoxKeyDown(object? s, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || s is not TextBox box) return;
            e.Handled = true;
            CommitPageBox(box);
        }

        private void OnPageBoxLostFocus(object? s, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (s is TextBox box) CommitPageBox(box);
        }

        private void CommitPageBox(TextBox box)
        {
            if (int.TryParse((box.Text ?? "").Trim(), out int n))
            {
                // The box counts from 1 and Page counts from 0. Example: "9999" with 3 pages gives
                // page 2, shown as 3.
                int page = Math.Clamp(n, 1, Pages) - 1;
                box.Text = (page + 1).ToString(); // "0" shows as 1, 99 as the last — say which went
                GoTo(page);
                return;
            }
            // Text that is not a number puts the current page back.
            box.Text = (_view.Page + 1).ToString();
        }

        // ---- row actions ---------------------------------------------------

        /// <summary>A click on a row opens the order, unless it landed on one of the row's buttons.</summary>
        private void OnRowClick(object? sender, PointerPressedEventArgs e)
        {
            // Buttons inside a row handle their own clicks. Walking up from the source also
            // catches a press on a button's text or icon.
            if (e.Handled || IsInsideButton(e.Source as global::Avalonia.Visual)) return;
            if (sender is Control c && c.Tag is Order o)
                GetMain()?.Navigate("OrderDetails", o.order_id, "Orders");
        }

        private static bool IsInsideButton(global::Avalonia.Visual? v)
        {
            for (; v != null; v = v.GetVisualParent())
                if (v is Button) return true;
            return false;
        }

        // Kitchen tickets go through the server; what the printers did comes back over the
        // WebSocket, which reloads this page.

        private async void OnForcePrint(object? s, global::Avalonia.Interactivity.RoutedEventArgs e) =>
            await SendTicket(s, ApiService.ForcePrintOrder, "Force Kitchen Print");

        private async void OnReprint(object? s, global::Avalonia.Interactivity.RoutedEventArgs e) =>
            await SendTicket(s, ApiService.ReprintOrder, "Kitchen Reprint");

        private async void OnDontPrint(object? s, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            var o = (s as Control)?.Tag as Order; if (o == null) return;
            var name = o.order_number.HasValue ? "Order #" + o.order_number.Value : string.IsNullOrEmpty(o.ShortId) ? "this order" : "Order " + o.ShortId;
            var ask = new ConfirmDialog("Don't Print", name + " will not be printed by the kitchen.\n\nUse this when the order is already with the customer.", "Don't Print", "Cancel", false);
            await ask.ShowDialog(this);
            if (!ask.Confirmed) return;
            try { await ApiService.DontPrintOrder(o.order_id); await Load(); }
            catch (Exception ex) { await MessageDialog.Info(this, ex.Message, "Can't change that"); }
        }

        /// <summary>After a confirmation, send a kitchen ticket through the server and
        /// reload the page.</summary>
        private async Task SendTicket(object? s, Func<string, Task> send, string title)
        {
            var o = (s as Control)?.Tag as Order;
            if (o == null) return;
            var name = o.order_number.HasValue ? "Order #" + o.order_number.Value : "this order";
            var ok = await MessageDialog.Confirm(this,
                "Send " + name + " to the kitchen printer?", title);
            if (!ok) return;
            try { await send(o.order_id); await Load(); }
            catch (Exception ex) { await MessageDialog.Info(this, ex.Message, "Can't print that"); }
        }

        // ---- day & sort ----------------------------------------------------

        private void OnSortChanged(object? s, SelectionChangedEventArgs e)
        {
            // Programmatic selection changes, made while _ready is false, are ignored.
            if (!_ready) return;
            var tag = (CboSort.SelectedItem as ComboBoxItem)?.Tag as string;
            // A missing tag keeps the old sort, but still restarts from page 0 and reloads.
            if (tag != null) _view.Sort = tag;
            _view.Page = 0; // a new arrangement is a new list — start it from the top
            ClearTarget();
            _ = Load();
        }

        private void OnDayChanged(object? s, SelectionChangedEventArgs e) =>
            BtnGo.IsEnabled = PickDay.SelectedDate.HasValue;

        /// <summary>Jump to the chosen day: the server says which page holds its first
        /// order, the list goes there and that order is brought into view. An empty day
        /// lands on the nearest one, and says so.</summary>
        private async void OnGo(object? s, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            // With no date picked there is nothing to locate. The Go button is disabled in that
            // state as well.
            if (PickDay.SelectedDate is not { } d) return;
            var day = d.Date;
            // A day is found in newest-first order, so the sort switches to it first —
            // without letting the sort box reload the list on its own.
            if (_view.Sort != LatestSort)
            {
                // Changing SelectedIndex raises SelectionChanged at once. With _ready false,
                // OnSortChanged does not start its own load from page 0 or clear the target.
                _ready = false;
                CboSort.SelectedIndex = System.Math.Max(0, Array.FindIndex(SortKeys, k => k.Key == LatestSort));
                _ready = true;
                // The sort box handler was muted, so the view's sort has to be set here by hand.
                _view.Sort = LatestSort;
            }
            // The token is taken after the sort switch, so only a later "go" or ClearTarget can
            // make it stale.
            var mine = ++_goSeq;
            string sort = _view.Sort;
            OrderSearch.Landing? landing;
            try
            {
                landing = await OrderSearch.Locate(AuthService.CurrentUser?.restaurant_id ?? 0, sort, day, PageSize);
            }
            catch
            {
                // The day could not be located; reload unless a newer "go" has started.
                if (mine == _goSeq) await Load();
                return;
            }
            // A sort change during the await makes the landing page number belong to a different
            // arrangement, so the result is dropped rather than applied.
            if (mine != _goSeq || sort != _view.Sort) return; // superseded, or the sort moved

            _view.Day = day;
            _view.Target = landing?.OrderId;
            // With no landing, the list opens at page 0 and nothing is scrolled to.
            _view.Page = landing?.Page ?? 0;
            _scrollToTarget = landing != null;

            // A landing that is not on the chosen day is the nearest order, and the note says so.
            TxtGoNote.Text = landing != null && !landing.OnDay
                ? "No orders on " + day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ". Showing the nearest one."
                : "";
            await Load();
        }

        /// <summary>Drop the "go" target and cancel any "go" still waiting on the server.</summary>
        private void ClearTarget()
        {
            // Bumping the counter makes any OnGo still waiting on Locate find its token stale and
            // drop its landing.
            _goSeq++;
            _view.Target = null;
            _scrollToTarget = false;
            TxtGoNote.Text = "";
        }

        // ---- landing on an order -------------------------------------------
        //
        // The row that "Go" landed on carries the "gotarget" class.
        private void MarkTarget(Control container)
        {
            // The class is set and cleared each time a container is prepared. A container can be
            // reused for a different row, and it would otherwise keep the highlight of the one it
            // showed before.
            container.Classes.Set("gotarget",
                _view.Target != null && OrderList.ItemFromContainer(container) is Order o && o.order_id == _view.Target);
        }
        /// <summary>Bring the matched row into view once the new page's rows have their
        /// layout.</summary>
        private void BringTargetIntoView()
        {
            // Loaded priority runs this after the layout pass, once the new page's containers
            // exist and MarkTarget has tagged them. Only containers already realized are searched.
            Dispatcher.UIThread.Post(() =>
            {
                foreach (var c in OrderList.GetRealizedContainers())
                {
                    if (c.Classes.Contains("gotarget"))
                    {
                        c.BringIntoView();
                        break;
                    }
                }
            }, DispatcherPriority.Loaded);
        }

        /// <summary>Back to the newest orders: newest-first, from the first page, no day.</summary>
        private void OnLatest(object? s, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Same muting as in OnGo, so only the single Load below runs.
            _ready = false;
            CboSort.SelectedIndex = System.Math.Max(0, Array.FindIndex(SortKeys, k => k.Key == LatestSort));
            _ready = true;
            _view.Sort = LatestSort;
            _view.Page = 0;
            _view.Day = null;
            // Clearing the date also disables Go through OnDayChanged.
            PickDay.SelectedDate = null;
            ClearTarget();
            _ = Load();
        }

        // ---- how far back ---------------------------------------------------
        /// <summary>The server keeps 90 days of history; the calendar reaches at least that
        /// far back, counted in the restaurant's time zone.</summary>
        private static DateTime ServerFloor() =>
            TimeZoneUtil.ToRestaurant(DateTime.UtcNow.AddDays(-OrderSearch.ServerDays)).Date;

        private async Task LoadFloor()
        {
            var restaurantId = AuthService.CurrentUser?.restaurant_id ?? 0;
            // Without a restaurant, the 90-day floor set at construction stays.
            if (restaurantId <= 0) return;
            try
            {
                // The local database query runs off the UI thread. The continuation comes back to
                // the UI thread, where SetBounds touches the picker.
                var oldest = await Task.Run(() => LocalDbService.OldestOrderAt(restaurantId));
                // Older history on this computer takes the calendar further back.
                var floor = ServerFloor();
                // Local history can only move the floor earlier, never later than 90 days back.
                if (oldest is { } local && TimeZoneUtil.ToRestaurant(local).Date is var d && d < floor) floor = d;
                _floor = floor;
                SetBounds();
            }
            catch { /* the 90-day bound computed at construction is then all there is */ }
        }

        // The bound is applied again every time the calendar opens, so "today" stays current.
        private void OnCalendarOpened(object? s, System.EventArgs e) => SetBounds();
        private void SetBounds()
        {
            PickDay.DisplayDateStart = _floor;
            // The last selectable day is today in the restaurant's time zone.
            PickDay.DisplayDateEnd = TimeZoneUtil.Today();
        }

        // ---- history location ----------------------------------------------

        /// <summary>Keep this computer's order history in another folder. A cloud-synced
        /// folder only gets a backup copy; a folder that already holds the history asks
        /// whether to use that one or replace it.</summary>
        private async void OnHistoryLocation(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            // There is no history open to move, so the folder is not asked for.
            if (LocalDbService.RestaurantId <= 0)
            {
                await MessageDialog.Info(this, "This restaurant's order history is not open on this computer.", "History location");
                return;
            }
            string current = HistoryLocation.Current(LocalDbService.RestaurantId);
            var chosen = await PickFolder("Where should the order history be kept?", current);
            // An empty string means cancelled, or no folder picker is available.
            if (string.IsNullOrEmpty(chosen)) return;
            try
            {
                switch (HistoryLocation.Inspect(chosen))
                {
                    case HistoryLocation.Plan.CloudSynced:
                        var backup = new ConfirmDialog("Cloud folder",
                            "That folder is kept in sync with cloud storage, which can corrupt a live database.\n\n" +
                            "Save a backup copy there instead? The history itself stays where it is.",
                            "Yes, save a copy", "No");
                        await backup.ShowDialog(this);
                        if (!backup.Confirmed) return;
                        // The cloud folder gets only a copy. The method returns with the location
                        // unchanged and no reload.
                        var snap = HistoryLocation.Snapshot(chosen);
                        await MessageDialog.Info(this, "A copy was saved as\n" + snap, "Backup saved");
                        return;
                    case HistoryLocation.Plan.FolderHasHistory:
                        var pick = new ConfirmDialog("History already there",
                            "That folder already holds this restaurant's order history.\n\n" +
                            "Use the one that is already there? Choosing Replace puts this computer's history there instead " +
                            "(the old file is kept beside it, renamed).",
                            "Use the one there", "Replace it");
                        await pick.ShowDialog(this);
                        HistoryLocation.Set(chosen, pick.Confirmed ? HistoryLocation.Choice.UseExisting : HistoryLocation.Choice.MoveHistory);
                        break;
                    default:
                        // The remaining plans just switch to the chosen folder.
                        HistoryLocation.Set(chosen, HistoryLocation.Choice.MoveHistory);
                        break;
                }

                await MessageDialog.Info(this,
                    "The order history is now kept in\n" + chosen + "\n\nSize: " + HistoryLocation.SizeDisplay(),
                    "History location");
                await Load();
                // Not awaited. LoadFloor catches its own errors.
                _ = LoadFloor(); // a folder with older history in it makes the calendar go further back
            }
            catch (Exception ex) { await MessageDialog.Info(this, ex.Message, "History location"); }
        }

        /// <summary>Ask for a folder, starting in the given one. Empty when none was picked.</summary>
        private async Task<string> PickFolder(string title, string startIn)
        {
            var top = TopLevel.GetTopLevel(this);
            var provider = top?.StorageProvider;
            // With no folder picker, "" is returned, which the caller treats as cancelled.
            if (provider == null || !provider.CanPickFolder) return "";
            global::Avalonia.Platform.Storage.IStorageFolder? start = null;
            // If the current location cannot be turned into a folder, start stays null and the
            // picker opens at its own default.
            try { start = await provider.TryGetFolderFromPathAsync(new Uri(startIn)); } catch { }
            var folders = await provider.OpenFolderPickerAsync(new global::Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = title, AllowMultiple = false, SuggestedStartLocation = start
            });
            // A pick with no local path gives "", the same as a cancel.
            return folders?.Count > 0 ? folders[0].TryGetLocalPath() ?? "" : "";
        }

        private IAppShell? GetMain() => AppShell.For(this);
    }
}
