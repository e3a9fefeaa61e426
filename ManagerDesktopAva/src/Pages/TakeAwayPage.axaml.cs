/*
 * Shows a take-away rush card and, for users who are not cashiers, the store's QR code with save
 * and open-link actions. On construction it loads the restaurant once and subscribes to WebSocket
 * events that replace the pause, busy, pickup-times or opening state. Every such change funnels
 * into ShowStatus, which recomputes the card's text, colour and buttons and reschedules a one-shot
 * refresh timer. When that timer fires or the socket reconnects, the restaurant is fetched again.
 * Dialog results are applied locally without refetching.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Pages;

// Take-away QR code + rush control (normal / busy / pause).
public partial class TakeAwayPage : UserControl
{
    /// <summary>
    /// A missing current user counts as not a cashier, so the QR card stays visible.
    /// </summary>
    static bool IsCashier => AuthService.CurrentUser?.role == "cashier";
    string _restaurantUrl = "";
    TakeawayPause _pause = new();
    /// <summary>
    /// Same default minutes as the fallback in ShowRush, so the dialog always receives a usable
    /// busy value.
    /// </summary>
    TakeawayBusy _busy = new() { minutes = TakeawayRushDialog.FirstMinutes };
    bool _laterTimes;   // from pickup times
    Models.OpeningState? _opening;
    /// <summary>
    /// Used as a one-shot timer: its Tick stops it before reloading, and only ShowStatus starts it
    /// again.
    /// </summary>
    readonly DispatcherTimer _refresh = new();

    // Green = normal, orange = reduced (busy, pause or closed).
    static readonly IBrush OffBrush = new SolidColorBrush(Color.Parse("#22C55E"));
    static readonly IBrush OnBrush = new SolidColorBrush(Color.Parse("#F59E0B"));

    public TakeAwayPage()
    {
        InitializeComponent();
        // The QR code orders into the store, so cashiers get the rush control, but
        // not the QR itself.
        if (IsCashier)
        {
            QrCard.IsVisible = false;
            TxtSub.Text = "For a rush: stop take-away orders for a while, or make every pickup time later";
        }
        // Socket events are posted to the UI thread before touching fields or controls; the
        // handlers are kept in locals so the very same delegates can be unsubscribed on detach.
        Action<TakeawayPause> onPause = p => Dispatcher.UIThread.Post(() =>
        {
            _pause = p;
            ShowStatus();
        });
        Action<TakeawayBusy> onBusy = b => Dispatcher.UIThread.Post(() =>
        {
            _busy = b;
            ShowStatus();
        });
        Action<PickupTimesInfo> onPickupTimes = p => Dispatcher.UIThread.Post(() =>
        {
            _laterTimes = p.later_times;
            ShowStatus();
        });
        Action<OpeningState> onOpening = o => Dispatcher.UIThread.Post(() =>
        {
            ShowOpening(o);
        });
        Action onConnected = () => Dispatcher.UIThread.Post(() => _ = LoadRush());
        WsService.OnTakeawayPauseChanged += onPause;
        WsService.OnTakeawayBusyChanged += onBusy;
        WsService.OnPickupTimesChanged += onPickupTimes;
        WsService.OnOpeningChanged += onOpening;
        WsService.OnConnected += onConnected;
        _refresh.Tick += (_, _) => { _refresh.Stop(); _ = LoadRush(); };
        // Without this, the static WsService events would keep a detached page alive and keep
        // updating it.
        DetachedFromVisualTree += (_, _) =>
        {
            WsService.OnTakeawayPauseChanged -= onPause;
            WsService.OnTakeawayBusyChanged -= onBusy;
            WsService.OnPickupTimesChanged -= onPickupTimes;
            WsService.OnOpeningChanged -= onOpening;
            WsService.OnConnected -= onConnected;
            _refresh.Stop();
        };
        // Fire-and-forget; failures surface through the message dialog in Load's catch.
        _ = Load();
    }

    Visual Owner => this;

    async Task Load()
    {
        try
        {
            var r = await ApiService.GetRestaurant();
            if (r != null)
            {
                _restaurantUrl = r.restaurant_url;
                ShowRush(r);
            }
            // Cashiers still got ShowRush above, so their rush card is filled before returning.
            if (IsCashier) return; // nothing else to load
            var qrUrl = ApiService.TakeAwayQRUrl();
            TxtLink.Text = PublicUrls.Store(_restaurantUrl);

            var bytes = await ApiService.FetchImageBytes(qrUrl);
            using var ms = new MemoryStream(bytes);
            ImgQR.Source = new Bitmap(ms);
        }
        catch (Exception ex) { await MessageDialog.Info(Owner, ex.Message, "Error"); }
    }

    // Reload and re-show the rush card (after reconnecting or when the refresh timer fires).
    async Task LoadRush()
    {
        try
        {
            var r = await ApiService.GetRestaurant();
            if (r != null) ShowRush(r);
        }
        // The refresh timer stopped itself before this load, so it is scheduled again.
        catch { ShowStatus(); }
    }

    void ShowRush(Restaurant rest)
    {
        // Missing sections fall back to defaults: no later times, not paused, and not busy with
        // the first-step minutes.
        _laterTimes = rest.pickup_times?.later_times ?? false;
        _pause = rest.takeaway_pause ?? new TakeawayPause();
        _busy = rest.takeaway_busy ?? new TakeawayBusy { minutes = TakeawayRushDialog.FirstMinutes };
        ShowOpening(rest.opening);
    }

    void ShowOpening(OpeningState? opening)
    {
        _opening = opening;
        ShowStatus();
    }

    bool BusyOn => _busy.busy;
    /// <summary>
    /// True only when neither pause nor busy applies and an opening state is known with open_now
    /// false; e.g. paused and closed shows the pause text, not the closed text.
    /// </summary>
    bool ClosedShown => !_pause.paused && !BusyOn && _opening is { } o && !o.open_now;

    // Drives the "Rush" card: normal / busy / paused, plus when closed-with-pickup-times.
    void ShowStatus()
    {
        // Precedence is pause, then busy, then closed, then the normal text.
        TxtRushState.Text = _pause.paused ? _pause.Display
            : BusyOn ? _busy.Display
            : ClosedShown ? _opening!.ClosedDisplay
            : "Taking take-away orders";

        TxtRushState.Foreground = _pause.paused || BusyOn || ClosedShown ? OnBrush : OffBrush;
        // The later-times line needs the closed state shown, later times on, a known opens_at and
        // opening on the same day (opens_in_days 0).
        TxtRushLater.IsVisible = ClosedShown && _laterTimes && _opening!.opens_at != null && _opening.opens_in_days == 0;

        // Closed alone does not offer the back-to-normal button; only an active pause or busy
        // state does.
        BtnNormal.IsVisible = _pause.paused || BusyOn;

        // Stopping first drops any earlier schedule; a null delay leaves the timer off.
        _refresh.Stop();
        var delay = TakeawayRush.RefreshDelay(_opening, _pause, _busy, DateTime.UtcNow);
        if (delay is { } d) { _refresh.Interval = d; _refresh.Start(); }
    }

    async void OnRush(object? s, RoutedEventArgs e)
    {
        // The button Tag picks the dialog kind; any tag other than busy or pause opens
        // back-to-normal.
        if (s is not Button b || b.Tag is not string t) return;
        var kind = t switch
        {
            "busy" => TakeawayRushDialog.Kind.Busy,
            "pause" => TakeawayRushDialog.Kind.Pause,
            _ => TakeawayRushDialog.Kind.BackToNormal,
        };
        // The current display text is the pause's when paused, otherwise the busy one's.
        var dialog = new TakeawayRushDialog(kind, _pause, _busy, _pause.paused ? _pause.Display : _busy.Display);
        await dialog.ShowDialog(Owner);
        // State changes only when the dialog set both results; closing it otherwise leaves
        // everything as it was.
        if (dialog.Pause is { } p && dialog.Busy is { } bz)
        {
            _pause = p;
            _busy = bz;
            ShowStatus();
        }
    }

    async void OnDownloadQR(object? s, RoutedEventArgs e)
    {
        try
        {
            // Fetches the image again rather than reusing the displayed bitmap.
            var bytes = await ApiService.FetchImageBytes(ApiService.TakeAwayQRUrl());
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = "takeaway-qr.png",
                DefaultExtension = "png",
                FileTypeChoices = new[] { new FilePickerFileType("PNG Image") { Patterns = new[] { "*.png" } } }
            });
            // A null file means the picker was cancelled, so nothing is written.
            if (file == null) return;
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(bytes);
        }
        catch (Exception ex)
        {
            await MessageDialog.Info(Owner, ex.Message, "Error");
        }
    }

    void OnOpenLink(object? s, RoutedEventArgs e)
    {
        var url = PublicUrls.Store(_restaurantUrl);
        UrlLauncher.Open(this, url);
    }
}
