using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using ManagerDesktop.Services;

[assembly: AvaloniaTestApplication(typeof(ManagerDesktop.Tests.TestApp))]
// ApiService and the signed-in user are process-wide, so tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ManagerDesktop.Tests;

// The manager program's own App, headless, set up the way its Program sets it up.
public static class TestApp
{
    // Before any test touches the data folder: this run keeps its files in a folder of its own,
    // and a printer scan may only look at this machine.
    [ModuleInitializer]
    internal static void Isolate()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("manager-data").FullName);
        Environment.SetEnvironmentVariable("PRINTER_SCAN_NETWORK", "127.0.0.0/24");
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // The App reads the data folder as it starts; AppPaths falls back to a relative folder
        // when the data home does not exist yet.
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!);
        DesktopStartup.BuiltInUrl = DesktopStartup.ReadBuiltInUrl(typeof(ManagerDesktop.Ava.Program).Assembly);
        return AppBuilder.Configure<ManagerDesktop.Ava.App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
