using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Services;
using Xunit;
using Order = ManagerDesktop.Models.Order;

namespace ManagerDesktop.Tests;

// An order's receipt in the receipt view: its lines, its QR, the PDF saved, and the receipt of an
// order only this computer's history still has.
public sealed class ReceiptJobsTests : JobsTestBase
{
    public ReceiptJobsTests() : base(patience: 15, pickers: true) { }

    async Task<ReceiptView> OpenReceipt(string orderId, string line)
    {
        var show = await Shown<Button>(b => b.Content as string == "Show receipt" && b.Tag is Order o && o.order_id == orderId);
        Click(show);
        return await Shown<ReceiptView>(r => TextOf(r).Contains(line));
    }

    async Task<string> Download(ReceiptView receipt)
    {
        Pick = Path.Combine(Temp, "saved.pdf");
        Click(ButtonIn(receipt, "Download"));
        await Until(() => TextOf(receipt).Contains("Saved saved.pdf."));
        // The status shows before the view's stream is disposed, which the file's lock outlasts.
        string pdf = "";
        await Until(() => { try { pdf = File.ReadAllText(Pick); return true; } catch (IOException) { return false; } });
        Assert.StartsWith("%PDF", pdf);
        return pdf;
    }

    [AvaloniaFact]
    public async Task ReceiptShowsTheOrderTogglesItsQrAndSavesThePdf()
    {
        await StartStub();
        var id = await Place("item-soup", 2);
        await SignIn(cashier: true);

        var receipt = await OpenReceipt(id, "2 x Tomato Soup");
        Assert.Matches(@"TOTAL\s+\$13\.00", TextOf(receipt));

        Click(ButtonIn(receipt, "QR"));
        await Until(() => receipt.GetVisualDescendants().OfType<Image>().Single().Source != null);
        Assert.Contains("/receipt/harbour-kitchen/" + id, TextOf(receipt));
        Assert.DoesNotContain("Tomato Soup", TextOf(receipt));
        Click(ButtonIn(receipt, "Receipt"));
        Assert.Contains("2 x Tomato Soup", TextOf(receipt));

        Assert.Contains("2 x Tomato Soup", await Download(receipt));
    }

    // The server keeps 90 days: an order it no longer has is rebuilt from this computer's history.
    [AvaloniaFact]
    public async Task ReceiptOfAnOrderTheServerNoLongerHasComesFromTheHistory()
    {
        await StartStub();
        var id = await Place("item-burger", 2, DateTime.UtcNow.AddDays(-120));
        await SignIn(cashier: true);
        await Until(() => LocalDbService.GetOrder(id) != null);
        lock (Stub.State.Gate) Stub.State.Orders.RemoveAll(o => o.order_id == id);
        OnUi(() => Main.Navigate("Orders"));

        var receipt = await OpenReceipt(id, "2 x Burger");
        Assert.Contains("older than the 90 days the server keeps", TextOf(receipt));
        Assert.False(ButtonIn(receipt, "QR").IsVisible);
        Assert.Contains("2 x Burger", await Download(receipt));
    }
}
