using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManagerDesktop.Services;

namespace PrintingDesktop
{
    /// <summary>
    /// The Remote Printing agent: a menu bar / system tray icon kept running in the
    /// background, so the till keeps printing with the window closed. Closing the
    /// window is a "send to tray" command, and quitting stops the printing first.
    /// </summary>
    public static class TrayAgent
    {
        static TrayIcon? _icon; static Window? _window;

        /// <summary>
        /// True once the app is really exiting. Lets the window's close go ahead instead
        /// of being redirected to the tray.
        /// </summary>
        static bool _closingForReal;

        /// <summary>
        /// The note in the corner of the screen, while one is up. It is the agent's own
        /// window, so if the main window is opened again it has to be closed from here
        /// rather than through <see cref="_window"/>.
        /// </summary>
        static TrayNotice? _notice;

        /// <summary>True once windows closing is being watched, so it never is twice.</summary>
        static bool _watchingClosing;

        public static TrayNotice? Notice => _notice;

        /// <summary>True when the whole app is shutting down rather than the window going away.</summary>
        public static bool ClosingForReal => _closingForReal;

        /// <summary>True when closing the window should keep the app running: not quitting, and printers are set up.</summary>
        public static bool ShouldStayResident =>
            !_closingForReal && AgentSettings.HasPrinters;

        /// <summary>Attach the window whose close button should send to the tray.</summary>
        public static void Attach(Window window)
        {
            _window = window;
            _closingForReal = false;
        }

        /// <summary>
        /// Builds a window when there is none; asked only when there really is no window open.
        /// </summary>
        public static Func<Window>? WindowFactory { get; set; }

        /// <summary>
        /// The app started unattended: open the window if asked to, otherwise show the icon alone.
        /// </summary>
        public static void StartUnattended(bool openWindow)
        {
            // The mode is set before any window opens, so no close ends the app while it runs
            // behind the icon.
            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            try
            {
                if (openWindow && WindowFactory?.Invoke() is { } window)
                {
                    _window = window;
                    Restore();
                }
                else ShowIcon();

                WatchWindowsClosing();
            }
            catch
            {
                // Neither a window nor the icon could be shown: fall back to an ordinary
                // window whose close ends the app.
                if (Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    // In this mode OnWindowClosed returns early and the lifetime itself ends the
                    // app on the last close.
                    lifetime.ShutdownMode = ShutdownMode.OnLastWindowClose;
                    lifetime.MainWindow = WindowFactory?.Invoke();
                    lifetime.MainWindow?.Show();
                }
            }
        }

        /// <summary>
        /// So the agent knows when the last window is gone, and can either keep running
        /// behind the icon or quit.
        /// </summary>
        static void WatchWindowsClosing()
        {
            // The class handler is global. Registering it twice would run OnWindowClosed twice for
            // each close.
            if (_watchingClosing) return;
            _watchingClosing = true;

            Window.WindowClosedEvent.AddClassHandler<Window>((w, _) => OnWindowClosed(w));
        }

        /// <summary>
        /// Stop the printing, sign out, and show the sign-in window with a notice in place
        /// of the window that was open.
        /// </summary>
        public static void ShowSignIn(string notice)
        {
            if (Application.Current?.ApplicationLifetime
                is not IClassicDesktopStyleApplicationLifetime lifetime) return;

            EndResume();      // a new sign-in resets the wait
            StopPrinting();

            // Closing the previous window must not end the app. OnWindowClosed also acts only in
            // this mode.
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            WatchWindowsClosing();

            var window = lifetime.Windows.OfType<LoginWindow>().FirstOrDefault()
                         ?? new LoginWindow();

            window.ShowNotice(notice);

            // Shown before the old window goes, so the lifetime never has nothing open
            // behind it even for an instant.
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();

            var previous = _window;
            _window = window;

            if (previous is not null && !ReferenceEquals(previous, window))
            {
                // The previous window's close must not be sent to the tray. Attach clears this
                // flag again for the next window.
                _closingForReal = true;
                previous.Close();
            }

            // The sign-in window is now the way back, so the icon is hidden.
            if (_icon is not null) _icon.IsVisible = false;
            CloseNotice();
        }

        static void StopPrinting()
        {
            WsService.Stop();
            PrinterProbe.Stop();
            // Clearing the user is what lets ServiceStopped treat a later stop as unattended.
            ApiService.Token = null;
            AuthService.CurrentUser = null;
        }

        /// <summary>
        /// True while the printing stopped by itself and a resume is scheduled.
        /// </summary>
        public static bool Resuming => _resumeDelay is not null;

        /// <summary>
        /// The printing stopped without the click of a person. While a resume is already
        /// being waited for and nobody is signed in, it stops quietly and waits longer;
        /// otherwise the sign-in window shows the notice, and a paired till schedules a
        /// first attempt to resume on its own.
        /// </summary>
        public static void ServiceStopped(string notice)
        {
            // A stop during a wait, with nobody signed in, only backs off further and does not
            // show the sign-in window again. If someone is signed in, it falls through and
            // ShowSignIn resets the wait.
            if (_resumeDelay is { } delay)
            {
                if (AuthService.CurrentUser is null)
                {
                    StopPrinting();
                    ScheduleResume(Longer(delay));
                    return;
                }
            }

            ShowSignIn(notice);

            // This must come after ShowSignIn, because ShowSignIn calls EndResume and would cancel
            // a wait scheduled before it.
            if (UnattendedPrinting.IsPaired)
                ScheduleResume(FirstResumeDelay);
        }

        /// <summary>
        /// The printing is connected again, so the wait is over: the waiting sign-in window
        /// is closed, or else the icon is shown.
        /// </summary>
        public static void Connected()
        {
            // Only a connection that ends a wait acts here. An ordinary connection after a sign-in
            // leaves the sign-in window alone.
            if (_resumeDelay is null) return;
            EndResume();

            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime lifetime
                && lifetime.Windows.OfType<LoginWindow>().FirstOrDefault() is { } waiting)
            {
                // This close goes through OnWindowClosed, which chooses between the icon and
                // quitting.
                waiting.Close();
                return;
            }

            // If the icon cannot be shown, this is ignored and the app keeps running as it is.
            try { ShowIcon(); } catch { }
        }

        static readonly TimeSpan FirstResumeDelay = TimeSpan.FromSeconds(5);
        static readonly TimeSpan MaxResumeDelay = TimeSpan.FromMinutes(1);

        static TimeSpan? _resumeDelay;
        static CancellationTokenSource? _resumeCts;

        /// <summary>
        /// Doubles the wait, capped at MaxResumeDelay. Starting from FirstResumeDelay the waits run
        /// 5 s, 10 s, 20 s, 40 s, then 60 s every time after that.
        /// </summary>
        static TimeSpan Longer(TimeSpan delay) =>
            TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, MaxResumeDelay.TotalSeconds));

        static void ScheduleResume(TimeSpan delay)
        {
            // Only one wait is ever pending. A cancelled Task.Delay ends with IsCanceled, so its
            // continuation returns at once.
            _resumeCts?.Cancel();

            var cts = new CancellationTokenSource();
            _resumeCts = cts;
            _resumeDelay = delay;

            Task.Delay(delay, cts.Token).ContinueWith(t =>
            {
                if (t.IsCanceled) return;

                // Posted, so an attempt on the way to a sign-in or a quit finds the wait
                // has been cancelled rather than racing against it.
                Dispatcher.UIThread.Post(() =>
                {
                    // This checks the captured source, not _resumeCts. A wait that was replaced or
                    // ended has had its own source cancelled, so it cannot start an attempt after
                    // the newer one.
                    if (!cts.IsCancellationRequested) _ = TryResume();
                });
            }, TaskScheduler.Default);
        }

        static async Task TryResume()
        {
            // The delay is read before the await, so the next wait grows from this attempt's wait
            // even if the field changes meanwhile.
            if (_resumeDelay is not { } delay) return;

            if (AuthService.CurrentUser is not null || !UnattendedPrinting.IsPaired)
            {
                EndResume();
                return;
            }

            // On success _resumeDelay stays set, so Resuming stays true until Connected ends the
            // wait.
            if (await UnattendedPrinting.TryStartUnattended()) return;

            // A sign-in or a quit during the attempt clears _resumeDelay. In that case nothing is
            // rescheduled.
            if (_resumeDelay is null || !UnattendedPrinting.IsPaired)
            {
                EndResume();
                return;
            }

            ScheduleResume(Longer(delay));
        }

        /// <summary>Stop waiting, because somebody is here or the app is stopping.</summary>
        static void EndResume()
        {
            _resumeDelay = null;
            _resumeCts?.Cancel();
            _resumeCts = null;
        }

        /// <summary>
        /// Window closes are asynchronous, so whether the last one has gone is checked a
        /// moment later rather than at once. With nothing left open, the app keeps running
        /// behind the icon while it is printing, starting or waiting to resume, and quits
        /// otherwise.
        /// </summary>
        static void OnWindowClosed(Window closed)
        {
            // Both of these are the agent's own windows, not the till's work.
            if (closed is QuitConfirmWindow or TrayNotice) return;

            // Clearing the field makes Restore ask WindowFactory for a new window instead of
            // showing the closed one.
            if (ReferenceEquals(closed, _window)) _window = null;

            Dispatcher.UIThread.Post(() =>
            {
                var lifetime = Application.Current?.ApplicationLifetime
                    as IClassicDesktopStyleApplicationLifetime;

                if (lifetime is null || lifetime.ShutdownMode != ShutdownMode.OnExplicitShutdown) return;
                // The corner note does not count as an open window.
                if (lifetime.Windows.Any(w => w is not TrayNotice)) return;

                if (WsService.IsRunning || UnattendedPrinting.StillStarting || Resuming)
                {
                    // The icon is the only way back to a window; without it, quit.
                    try { ShowIcon(); }
                    catch { Quit(); return; }
                    ShowNotice();
                }
                else Quit();
            });
        }

        /// <summary>
        /// Let the window's own close button really close it.
        /// </summary>
        public static void AllowClose() => _closingForReal = true;

        /// <summary>
        /// Close the window but keep printing, with the icon there to get the window
        /// back or really close the app. If the icon itself cannot be shown, the close
        /// goes ahead: staying resident with nothing to bring the app back with
        /// would leave it running with no way to reach it.
        /// </summary>
        public static void HideToTray()
        {
            if (_window is null) return;

            try { ShowIcon(); }
            catch
            {
                // With no icon there is no way back to the window. So the close goes ahead for
                // real and printing stops.
                _closingForReal = true;
                WsService.Stop();
                _window.Close();
                return;
            }

            // Hide keeps the same window, so Restore shows it again instead of building a new one.
            _window.Hide();
            ShowNotice();
        }

        /// <summary>
        /// Say in the corner of the screen that the till is still printing, and where the
        /// icon is. If the note cannot be shown, nothing else happens.
        /// </summary>
        static void ShowNotice()
        {
            CloseNotice();

            try
            {
                _notice = new TrayNotice();
                var shown = _notice;

                shown.Closed += (_, _) =>
                {
                    // A newer note may already hold the field. An older note closing must not
                    // clear it.
                    if (ReferenceEquals(_notice, shown)) _notice = null;
                };

                shown.Show();
            }
            catch
            {
                _notice = null;
            }
        }

        /// <summary>Pull the note back, if one is up, because the state it describes has gone.</summary>
        static void CloseNotice()
        {
            // The field is cleared before Close, so the note's Closed handler finds it is no
            // longer current.
            var notice = _notice;
            _notice = null;
            notice?.Close();
        }

        static void ShowIcon()
        {
            // The icon is built and registered once; after that it is only shown or hidden.
            if (_icon is not null)
            {
                _icon.IsVisible = true;
                return;
            }

            (string Text, Action Run)[] items =
            {
                ("Open " + ApiService.WebsiteName, Restore),
                ("Stop printing and quit", () => _ = ConfirmQuit()),
            };

            NativeMenu menu = new();
            foreach (var (text, run) in items)
            {
                var item = new NativeMenuItem(text);
                item.Click += (_, _) => run();
                menu.Add(item);
            }

            _icon = new TrayIcon
            {
                Icon = LoadIcon(),
                ToolTipText = ApiService.WebsiteName + " — printing kitchen tickets",
                Menu = menu,
                IsVisible = true,
            };
            _icon.Clicked += (_, _) => Restore();

            TrayIcon.SetIcons(Application.Current!, new TrayIcons { _icon });

            if (OperatingSystem.IsWindows())
                WinTrayMenu.Attach(items);
        }

        static WindowIcon LoadIcon()
        {
            Uri uri = new("avares://ObsaVel/Assets/tray.png");
            // The icon is read from the stream at once, so the stream is closed after.
            using var stream = AssetLoader.Open(uri);
            return new WindowIcon(stream);
        }

        /// <summary>
        /// Bring the app forward again, using a sign-in or main window that is already
        /// visible rather than building a second one.
        /// </summary>
        public static void ShowWindow()
        {
            // Hidden windows fail IsVisible, so a window sent to the tray is brought back through
            // Restore.
            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime lifetime
                && lifetime.Windows.FirstOrDefault(w =>
                       w.IsVisible && w is LoginWindow or MainWindow) is { } open)
            {
                if (open.WindowState == WindowState.Minimized)
                    open.WindowState = WindowState.Normal;

                open.Activate();
                return;
            }

            Restore();
        }

        static void Restore()
        {
            if (_window is null)
            {
                _window = WindowFactory?.Invoke();
                if (_window is null) return;
            }

            _window.Show();
            _window.WindowState = WindowState.Normal;
            _window.Activate();
            // The icon is shown only while no window is; a visible window is the way back.
            if (_icon is not null) _icon.IsVisible = false;
            CloseNotice();
        }

        /// <summary>At most one question asked at a time, however many times the icon is clicked.</summary>
        static QuitConfirmWindow? _confirm;

        /// <summary>Ask before stopping the printing and quitting.</summary>
        static async Task ConfirmQuit()
        {
            // A repeated click brings the open question forward instead of asking twice.
            if (_confirm is not null)
            {
                _confirm.Activate();
                return;
            }

            _confirm = new QuitConfirmWindow(UnattendedPrinting.IsPaired);

            try
            {
                _confirm.Show();
                _confirm.Activate();

                if (await _confirm.Answer) Quit();
            }
            finally
            {
                // The field is cleared even if showing fails or the answer faults, so a later
                // click can ask again.
                _confirm = null;
            }
        }

        /// <summary>
        /// Stop the printing and exit so an update can be installed.
        /// </summary>
        public static void QuitForUpdate() => Quit();

        static void Quit()
        {
            // This is set first so windows closed during shutdown are not sent to the tray.
            // EndResume stops a pending wait from restarting the printing.
            _closingForReal = true;
            EndResume();
            WsService.Stop();
            PrinterProbe.Stop();

            if (_icon is not null) _icon.IsVisible = false;
            CloseNotice();

            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.Shutdown();
        }
    }
}
