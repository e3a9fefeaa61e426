/*
 * Tests the start-up pieces that read the environment. These are the freedesktop autostart entry
 * under XDG_CONFIG_HOME, the choice of server address between the MANAGER_SERVER_URL variable and
 * a built-in URL, and the network printer scan. The core-statics fixture has already pointed
 * XDG_CONFIG_HOME at a temp folder, so the entry is written there.
 */
using System.Net;
using System.Net.Sockets;
using ManagerDesktop.Services;
using Xunit;

namespace ManagerDesktop.Tests;

[Collection(CoreStatics.Name)]
public class CoreStartupTests
{
    [Fact]
    public void AutostartWritesAndRemovesTheFreedesktopEntry()
    {
        var entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", AppPaths.FolderName + ".desktop");

        // Unpairing a computer that never started at login finds no autostart folder at all.
        Autostart.Disable();
        Autostart.Enable();
        Assert.Contains($"Exec=\"{Environment.ProcessPath}\" --autostart", File.ReadAllText(entry));
        Autostart.Disable();
        Assert.False(File.Exists(entry));
        Assert.True(Autostart.IsStartupLaunch(new[] { "--autostart" }));
        // The pairing reader throws, so a false result shows that an autostart launch gets its
        // answer without calling it.
        Assert.False(Autostart.IsIdleStoreStart(new[] { "--autostart" }, () => throw new InvalidOperationException("read the pairing")));
    }

    [Fact]
    public void TheSettingOverridesTheBuiltInServerAndNoAddressIsAnError()
    {
        var before = ApiService.BaseUrl;
        try
        {
            DesktopStartup.BuiltInUrl = "http://127.0.0.1:5080";
            Environment.SetEnvironmentVariable("MANAGER_SERVER_URL", "http://127.0.0.1:6001/");
            Assert.Null(DesktopStartup.Run());
            // The setting's trailing slash is dropped, and a null result from Run means start-up
            // found an address.
            Assert.Equal("http://127.0.0.1:6001", ApiService.BaseUrl);

            Environment.SetEnvironmentVariable("MANAGER_SERVER_URL", null);
            DesktopStartup.BuiltInUrl = null;
            Assert.Contains("no server address", DesktopStartup.Run());
        }
        finally
        {
            Environment.SetEnvironmentVariable("MANAGER_SERVER_URL", null);
            ApiService.BaseUrl = before;
        }
    }

    [Fact]
    public async Task PrinterScanProbesOnlyTheNetworkTheSettingNames()
    {
        using var printer = new TcpListener(IPAddress.Parse("127.0.0.77"), 9100);
        printer.Start();
        // The module initializer points the scan at 127.0.0.0/24 for the whole run.
        var found = await PrinterScanner.ScanNetworkAsync();
        Assert.Contains(found, f => f.Transport == "network" && f.Target == "127.0.0.77");
    }
}
