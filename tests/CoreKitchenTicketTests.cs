/*
 * Tests kitchen ticket printing and layout. One test drives a whole print job: a local TcpListener
 * acts as the printer, and PrintAgent.Install lets WsService.HandleMessage act on a print_ticket
 * message. The bytes that reach the socket are then checked for ESC/POS framing and a raster image
 * of the non-ASCII dish line. The other tests call TicketRenderer directly to check wrapping in
 * double-width lines and how character clusters count as columns.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using Xunit;

namespace ManagerDesktop.Tests;

[Collection(CoreStatics.Name)]
public class CoreKitchenTicketTests
{
    [Fact]
    public async Task PrintTicketJobReachesThePrinterAsEscPosWithTheDishDrawn()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint and sent as
        // the job's address.
        using var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var port = ((IPEndPoint)printer.LocalEndpoint).Port;
        // Started before the message is handled, so the accept is already pending; the task ends
        // when the sender closes the connection.
        var received = ReadOneJob(printer);

        PrintAgent.Install();
        WsService.HandleMessage(JsonSerializer.Serialize(new
        {
            type = "print_ticket",
            payload = new
            {
                job_id = "job-1", printer_id = "p-kitchen", printer_name = "Kitchen",
                address = $"127.0.0.1:{port}", paper_columns = 48, media_type = "application/octet-stream", copies = 1,
                ticket = new { order_id = "order-123456", order_number = 7, destination = "Table 4",
                               items = new[] { new { quantity = 2, name = "Crème brûlée", notes = "" } } },
            },
        }));

        // The wait is bounded, so a job that never arrives fails the test instead of hanging the
        // run.
        var bytes = await received.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(TicketRenderer.EscInit, bytes[..2]);
        Assert.Equal(TicketRenderer.EscCut, bytes[^4..]);
        // The dish line is not ASCII, so it goes out as a GS v 0 raster with ink on it.
        var at = IndexOf(bytes, new byte[] { 0x1D, (byte)'v', 0x30, 0 });
        Assert.True(at >= 0, "no raster line in the ticket");
        // The four bytes after the command header are two little-endian 16-bit values, the width
        // in bytes and the height in rows. With 48 and 24 the image body is the next 1152 bytes,
        // and at least one of them must be nonzero.
        int rowBytes = bytes[at + 4] | bytes[at + 5] << 8, height = bytes[at + 6] | bytes[at + 7] << 8;
        Assert.Contains(bytes.Skip(at + 8).Take(rowBytes * height), b => b != 0);
    }

    [Fact]
    public void AnItemOverSeveralDoubleWidthLinesKeepsItsIndentedLinesWithinTheWidth()
    {
        var ticket = new PrintTicket
        {
            order_id = "order-123456",
            items = [new() { quantity = 12, name = "Slow roasted lamb shoulder with rosemary potatoes and minted peas" }],
        };
        // Keeps the item's lines: from the line that starts with the quantity prefix up to the
        // first empty line, which ends the block.
        var item = TicketRenderer.Layout(ticket, 48).SkipWhile(l => !l.Text.StartsWith("12 x")).TakeWhile(l => l.Text != "").ToList();
        Assert.True(item.Count > 2);
        // Every line, continuation lines included, must fit within BigWidth(48) columns.
        Assert.All(item, l => Assert.InRange(TicketRenderer.Columns(l.Text), 1, TicketRenderer.BigWidth(48)));
        Assert.All(item.Skip(1), l => Assert.StartsWith("  ", l.Text));
        // Joining the trimmed lines with spaces and dropping the five-character "12 x " prefix
        // must give the name back, so wrapping breaks only at spaces and loses no word.
        Assert.Equal(ticket.items[0].name, string.Join(" ", item.Select(l => l.Text.Trim()))[5..]);
    }

    [Fact]
    public void IndicConjunctStaysOneElementForWrapping()
    {
        // KA + VIRAMA + SSA (+ a vowel sign) prints as one glyph: one element, one column.
        Assert.Single(TicketRenderer.Elements("क्षी"));
        Assert.Equal(1, TicketRenderer.Columns("क्ष"));
        // A zero-width non-joiner asks for the half form: the two stay apart.
        Assert.Equal(2, TicketRenderer.Columns("क्\u200Cष"));
    }

    private static async Task<byte[]> ReadOneJob(TcpListener listener)
    {
        // Reads until the client closes its side, so the whole job comes back as one array.
        using var client = await listener.AcceptTcpClientAsync();
        using var all = new MemoryStream();
        await client.GetStream().CopyToAsync(all);
        return all.ToArray();
    }

    private static int IndexOf(byte[] data, byte[] what)
    {
        // A linear scan that returns the first matching offset, or -1; the loop bound keeps the
        // span inside the array.
        for (int i = 0; i + what.Length <= data.Length; i++)
            if (data.AsSpan(i, what.Length).SequenceEqual(what)) return i;
        return -1;
    }
}
