/*
 * Reads command-line switches to choose the first window, sets the update channel, API app type,
 * built-in URL and crash handlers, then starts Avalonia with the classic desktop lifetime.
 */
using Avalonia;
using ManagerDesktop.Ava;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack expects this first in Main, since its install and update hooks may run and exit
        // before any app setup.
        Velopack.VelopackApp.Build().Run();
        AppUpdates.Configure("IxraVia Management", "management");
        MicrosoftStore.ReopenAfterUpdate("");

        App.SpikeMode = System.Linq.Enumerable.Contains(args, "--spike");
        App.ShellMode = System.Linq.Enumerable.Contains(args, "--shell");
        // If --page= appears more than once, the last one wins.
        foreach (var arg in args)
            if (arg.StartsWith("--page="))
                App.StartPage = arg["--page=".Length..];
        // --spike   : open the spike window
        // --shell   : open the main window shell directly
        // --page=X  : start on page X
        App.DesktopWindowFactory = () =>
            App.SpikeMode ? new Ava.SpikeWindow()
            : App.ShellMode ? new Ava.MainWindow()
            : new Ava.LoginWindow();

        // Any OS other than macOS, Linux included, reports "windows".
        ApiService.AppType = OperatingSystem.IsMacOS() ? "macos" : "windows";
        DesktopStartup.BuiltInUrl = DesktopStartup.ReadBuiltInUrl(typeof(Program).Assembly);
        CrashGuard.InstallProcessHandlers();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .AfterSetup(_ => AppIcon.UseOnWindows(
                "avares://ManagerDesktopAvalonia/Assets/app.ico"))
            .LogToTrace();
}
