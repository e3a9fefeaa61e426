using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ManagerDesktop.Ava;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Services;
using Xunit;

namespace ManagerDesktop.Tests;

// This computer's receipt printers, through the Receipt Printers page, its setup dialog and the
// receipt view, with a TCP listener on 127.0.0.1 standing in for the printer.
public sealed class ReceiptPrinterJobsTests : JobsTestBase
{
    public ReceiptPrinterJobsTests() : base(patience: 15) { }

    async Task<MainWindow> SignInAsManager()
    {
        await StartStub("active");
        return await SignIn();
    }

    /// <summary>
    /// First throws when nothing matches, so this is only called once an Until has seen the button
    /// or it is known to be on screen.
    /// </summary>
    static Button Labelled(Control root, string text) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text && b.IsEffectivelyVisible);

    /// <summary>
    /// Text on a hidden panel does not satisfy a wait, and a null Text is tested as an empty
    /// string.
    /// </summary>
    static bool Shows(Control root, Func<string, bool> text) =>
        root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && text(t.Text ?? ""));

    /// <summary>
    /// Each step waits for the previous one to render, since Labelled and Single would throw if run
    /// too early.
    /// </summary>
    async Task<ReceiptPrinterSetupDialog> OpenAdd(MainWindow main)
    {
        main.Navigate("Printers");
        await Until(() => main.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "+ Add receipt printer"));
        Click(Labelled(main, "+ Add receipt printer"));
        await Until(() => main.GetVisualDescendants().OfType<ReceiptPrinterSetupDialog>().Any());
        return main.GetVisualDescendants().OfType<ReceiptPrinterSetupDialog>().Single();
    }

    // The first connection that carries bytes; reachability probes and scans connect and send none.
    static async Task<string> NextJob(TcpListener printer)
    {
        // One twenty-second budget covers the whole loop, not each connection; when it runs out
        // the accept or copy throws, and the test fails instead of hanging.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
        {
            using var c = await printer.AcceptTcpClientAsync(cts.Token);
            var bytes = new MemoryStream();
            // The copy ends only when the sender closes the connection, so the returned text is
            // the whole job.
            await c.GetStream().CopyToAsync(bytes, cts.Token);
            if (bytes.Length > 0) return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, which Address reads back from LocalEndpoint after
    /// Start.
    /// </summary>
    static TcpListener Listen(int port = 0)
    {
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        return l;
    }

    static string Address(TcpListener l) => $"127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";

    /// <summary>
    /// Skips the dialog for tests that only need one network printer already configured.
    /// </summary>
    void SavePrinter(string target)
    {
        var p = ReceiptPrinters.Add();
        p.transport = "network";
        p.target = target;
        ReceiptPrinters.Save();
    }

    [AvaloniaFact]
    public async Task AddedPrinterFoundByTheScanIsSavedAndListedAfterARestart()
    {
        using var printer = Listen(9100);
        var main = await SignInAsManager();
        var dlg = await OpenAdd(main);
        Click(Named<Button>(dlg, "BtnScan"));
        var found = Named<ListBox>(dlg, "LstFound");
        // This is re-evaluated on each Until poll, so an item added to the list during the wait is
        // still found.
        ListBoxItem? Ours() => found.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is PrinterScanner.Found { Target: "127.0.0.1" });
        await Until(() => Ours() != null);
        found.SelectedItem = Ours();
        Named<TextBox>(dlg, "TxtName").Text = "Front till";
        // Index 1 is the choice the page later lists as "80mm paper · plain text".
        Named<ComboBox>(dlg, "CmbMedia").SelectedIndex = 1;
        Click(Named<Button>(dlg, "BtnSave"));
        // The dialog leaving the tree marks the save as finished, so the JSON file is read only
        // after it.
        await Until(() => !main.GetVisualDescendants().OfType<ReceiptPrinterSetupDialog>().Any());

        Assert.Contains("\"target\":\"127.0.0.1\"", File.ReadAllText(Path.Combine(Temp, "receipt-printers", "receipt_printers.json")));
        // What the next start does: read the file, then the page lists what it read.
        ReceiptPrinters.Load(Path.Combine(Temp, "receipt-printers"));
        main.Navigate("Printers");
        await Until(() => Shows(main, t => t == "Front till"));
        Assert.True(Shows(main, t => t == "80mm paper · plain text"));
    }

    [AvaloniaFact]
    public async Task TestPrintReachesThePrinter()
    {
        using var printer = Listen();
        var dlg = await OpenAdd(await SignInAsManager());
        Named<TextBox>(dlg, "TxtAddress").Text = Address(printer);
        // Started before the click, so its accept is already waiting when the test ticket is sent.
        var job = NextJob(printer);
        Click(Named<Button>(dlg, "BtnTest"));

        Assert.Contains("Printer is working.", await job);
        await Until(() => Shows(dlg, t => t.StartsWith("Test ticket sent.")));
    }

    [AvaloniaFact]
    public async Task ReachabilityShowsOnlineThenTheFailure()
    {
        // This listener is not disposed by a using, because the test stops it halfway through.
        var printer = Listen();
        var address = Address(printer);
        var main = await SignInAsManager();
        SavePrinter(address);
        main.Navigate("Printers");
        await Until(() => Shows(main, t => t == "Online"));

        // With the listener stopped, later connections are refused, and the page must turn from
        // Online to the failure text with its retry note.
        printer.Stop();
        await Until(() => Shows(main, t => t.StartsWith($"Cannot reach {address}") && t.Contains("Trying again")));
    }

    [AvaloniaFact]
    public async Task PrintFromTheReceiptViewSendsTheReceipt()
    {
        using var printer = Listen();
        var main = await SignInAsManager();
        SavePrinter(Address(printer));
        // The receipt tests show 2 soups at $13.00 and one order of 2 burgers at 2500, so burgers
        // cost $12.50 each. Here $13.00 + $12.50 + a 200 tip, or $2.00, gives the $27.50 expected
        // below.
        await Post("/customer/orders", new
        {
            table_id = "table-1", paid = true, tip = 200,
            items = new[] { new { menu_item_id = "item-soup", quantity = 2 }, new { menu_item_id = "item-burger", quantity = 1 } },
        });

        main.Navigate("Orders");
        await Until(() => main.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "Show receipt" && b.IsEffectivelyVisible));
        Click(Labelled(main, "Show receipt"));
        // The test waits for Print to be enabled, not just shown, before taking the job and
        // clicking.
        await Until(() => main.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "Print" && b.IsEnabled));
        var job = NextJob(printer);
        Click(Labelled(main, "Print"));

        Assert.Matches(@"TOTAL +\$27\.50", await job);
        // One printer was saved, so the count reads 1.
        await Until(() => Shows(main, t => t == "Sent to 1 printer(s)."));
    }
}
