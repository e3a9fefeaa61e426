/*
 * Starts the Avalonia app. Once the framework is ready it installs the UI crash handler, runs
 * desktop startup and keeps any error text it returns, then starts update checks. On a classic
 * desktop lifetime it also hooks exit and builds the main window from the injected factory. On
 * exit it tries to sign the current user out, waiting no longer than three seconds.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava
{
    public class App : Application
    {
        public static string StartPage { get; set; } = "";
        public static bool SpikeMode { get; set; }
        public static bool ShellMode { get; set; }
        public static string StartupError { get; private set; }
        // Injected at startup by the head project, which supplies the main window.
        public static Func<Avalonia.Controls.Window> DesktopWindowFactory { get; set; }
        static readonly TimeSpan ExitLogoutWait = TimeSpan.FromSeconds(3);

        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            CrashGuard.InstallUiHandler();
            // Whatever Run returns is stored here, and only here, since the setter is private.
            StartupError = DesktopStartup.Run();
            AppUpdates.Start();

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Exit += OnExit;
                // If no factory was injected, MainWindow stays null.
                desktop.MainWindow = DesktopWindowFactory?.Invoke();
            }

            base.OnFrameworkInitializationCompleted();
        }

        // Best-effort sign-out on app close, bounded by ExitLogoutWait.
        static void OnExit(object sender, ControlledApplicationLifetimeExitEventArgs e)
        {
            // Wait stops blocking after ExitLogoutWait, but the logout task is not cancelled; any
            // exception from it is swallowed.
            try { Task.Run(ReleaseLogin).Wait(ExitLogoutWait); }
            catch { }
        }

        public static Task ReleaseLogin()
        {
            // Logout is attempted only with a signed-in user and a non-empty token; otherwise an
            // already completed task is returned.
            return AuthService.CurrentUser != null
                && !string.IsNullOrEmpty(ApiService.Token)
                ? ApiService.Logout(true)
                : Task.CompletedTask;
        }
    }
}
