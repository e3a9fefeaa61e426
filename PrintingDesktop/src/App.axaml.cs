using System;
using ManagerDesktop.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace PrintingDesktop
{
    public class PrintingApp : Application
    {
        // The wait is short so we would not block exit on bad network.
        private static readonly TimeSpan ExitLogoutWait = TimeSpan.FromSeconds(3);

        public static string StartupError { get; private set; }
        // Creates the main window; set by the checkout's Program.
        public static Func<Avalonia.Controls.Window> WindowFactory { get; set; }
        // Starts the kitchen screen of a paired device. The argument is true when
        // the app was not launched by the system at startup.
        public static Action<bool> UnattendedStartFactory { get; set; }

        // The checkout's Program takes the window-message that another copy
        // sends when its user opens the app again.
        public static Action ListenForOpenAgain { get; set; }

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Catch everything so the app never dies unseen.
            ManagerDesktop.CrashGuard.InstallUiHandler();

            StartupError = DesktopStartup.Run();
            AppUpdates.Start();
            PrintAgent.Install();

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Releases the login on exit.
                desktop.Exit += OnExit;

                ListenForOpenAgain?.Invoke();

                if (UnattendedStartFactory != null && UnattendedPrinting.IsPaired)
                {
                    UnattendedStartFactory(!Autostart.IsStartupLaunch(desktop.Args));
                    // Retries until a user is logged in.
                    UnattendedPrinting.KeepTryingToStart(() => AuthService.CurrentUser != null);
                    // The paired path sets no MainWindow and returns early, so the base call has
                    // to be made here as well.
                    base.OnFrameworkInitializationCompleted();
                    return;
                }

                // If WindowFactory is unset, MainWindow stays null.
                desktop.MainWindow = WindowFactory?.Invoke();
            }

            base.OnFrameworkInitializationCompleted();
        }

        // Returns as soon as we are not holding a login.
        public static System.Threading.Tasks.Task ReleaseLogin()
        {
            var token = ApiService.Token;
            // With no user or no token there is nothing to release, so this returns at once.
            if (AuthService.CurrentUser == null || string.IsNullOrEmpty(token))
                return System.Threading.Tasks.Task.CompletedTask;
            return ApiService.Logout(true);
        }

        private static void OnExit(object sender, ControlledApplicationLifetimeExitEventArgs e)
        {
            // Task.Run moves the logout off the UI thread, so the wait cannot stall a logout that
            // needs that thread; after three seconds, or on any error, exit goes on.
            try { System.Threading.Tasks.Task.Run(ReleaseLogin).Wait(ExitLogoutWait); } catch { }
        }
    }
}
