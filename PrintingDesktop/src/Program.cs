/*
 * Starts the kitchen printing desktop app: it runs the installer hooks and sets the update
 * wording, then keeps it to one running copy, where a later start wakes the copy already running.
 * The copy that keeps running wires shared static hooks between PrintingApp, TrayAgent, WsService
 * and UnattendedPrinting before Avalonia starts. Service and credential events arrive on other
 * threads, so each handler posts its tray work onto the UI thread through the dispatcher.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Threading;
using ManagerDesktop;
using ManagerDesktop.Ava;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Services;
using Velopack;

namespace PrintingDesktop;

static class Program
{
    static SingleInstance? _instance;

    [STAThread]
    public static void Main(string[] args)
    {
        var velopack = VelopackApp.Build();
        if (OperatingSystem.IsWindows())
            velopack = velopack.OnBeforeUninstallFastCallback(_ => Autostart.Disable());
        // Velopack runs before any other setup so its install and uninstall hooks are handled
        // first; on Windows the uninstall hook also turns autostart off.
        velopack.Run();
        AppUpdates.Configure("IxraVia Kitchen Printing", "printing");
        UpdateDialog.QuitApp = TrayAgent.QuitForUpdate;
        UpdateDialog.QuitNote = "This computer stops printing for the minute it takes. " +
                              "Kitchen tickets go to the restaurant's other printing devices, " +
                              "or print here once it is back.";

        // One copy at a time: a later start wakes the running copy, unless it is
        // the startup entry's launch.
        _instance = new SingleInstance("IxraViaPrinting");
        // When a copy already runs, a launch from the startup entry exits quietly so signing in
        // does not pop the window open, while any other repeat start wakes the running copy. Off
        // Windows, Claim always succeeds.
        if (!_instance.Claim())
        {
            if (!Autostart.IsStartupLaunch(args))
                _instance.AskRunningCopyToOpen();
            return;
        }
        // A non-null local is captured so the lambda does not read the nullable static field.
        var instance = _instance;
        PrintingApp.ListenForOpenAgain = () => ListenForOpenAgain(instance);

        CrashGuard.InstallProcessHandlers();

        ApiService.AppType = OperatingSystem.IsMacOS() ? "macos" : "windows";
        AppPaths.FolderName = "obvalor_printing";

        // When this check holds, Main returns before any window or tray is built.
        if (Autostart.IsIdleStoreStart(args, () => UnattendedPrinting.PairedIn(AppPaths.DataFolder())))
            return;

        MicrosoftStore.ReopenAfterUpdate("--autostart");

        DesktopStartup.BuiltInUrl = DesktopStartup.ReadBuiltInUrl(typeof(Program).Assembly);

        PrintingApp.WindowFactory = () => new LoginWindow();
        TrayAgent.WindowFactory = () => new LoginWindow();
        PrintingApp.UnattendedStartFactory = TrayAgent.StartUnattended;
        WsService.BeforeConnect = UnattendedPrinting.BeforeConnect;
        UnattendedPrinting.CredentialRefused += () =>
            Dispatcher.UIThread.Post(() => TrayAgent.ShowSignIn(
                "This computer has stopped printing: its sign-in was closed on another " +
                "device, the printing password was changed, or it went unused while newer " +
                "devices were set up. Sign in to print again."));
        WsService.OnServiceStopped += notice =>
            Dispatcher.UIThread.Post(() => TrayAgent.ServiceStopped(notice));
        WsService.OnConnected += () => Dispatcher.UIThread.Post(TrayAgent.Connected);

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>A second start wakes this copy back up and opens its window.</summary>
    static void ListenForOpenAgain(SingleInstance instance)
    {
        // Off Windows, Listen returns at once because no open-again event exists there, so only
        // the activation hook below applies.
        instance.Listen(BringUp);
        // On macOS the dock icon re-activates the app without starting it again.
        if (Application.Current?.TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime lifetime)
            lifetime.Activated += (_, e) =>
            {
                // Only a Reopen activation brings the window up; other activation kinds are
                // ignored.
                if (e.Kind == ActivationKind.Reopen) BringUp();
            };
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<PrintingApp>()
            .UsePlatformDetect()
            .AfterSetup(_ => AppIcon.UseOnWindows("avares://ObsaVel/Assets/app.ico"))
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);

    /// <summary>Called off the GUI thread (tray, or an extra launch): hops onto it
    /// before showing the window.</summary>
    internal static void BringUp()
        => Dispatcher.UIThread.Post(TrayAgent.ShowWindow);
}
