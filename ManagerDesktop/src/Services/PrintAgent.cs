using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

// Registers this client as the print agent for its restaurant: print jobs pushed
// to it are rendered and sent raw to the network address the job names.
public static class PrintAgent
{
    public static void Install()
    {
        WsService.PrintAgentEnabled = true;
        // Assignment replaces any earlier handler, so installing twice leaves one.
        WsService.OnPrintJob = async job =>
        {
            if (job.Address.Length == 0)
                return new WsService.PrintOutcome(false, "no_address");
            // A printer already known to be unreachable is reported without trying.
            if (PrinterProbe.KnowsUnreachable(job.PrinterId))
                return new WsService.PrintOutcome(false, "unreachable");
            try
            {
                var data = TicketRenderer.RenderForPrinter(
                    job.Ticket, job.MediaType, job.PaperColumns);
                // The ticket is rendered once and sent per copy; a copy count below one still
                // prints once.
                for (int copies = Math.Max(1, job.Copies), i = 0; i < copies; i++)
                    await RawPrinting.SendRawAsync("network", job.Address, data);
                return new WsService.PrintOutcome(true, "");
            }
            catch (Exception e)
            {
                // Any render or send failure reports its message; copies already sent are not
                // recalled.
                return new WsService.PrintOutcome(false, e.Message);
            }
        };
    }

    // Sends a test ticket over the given transport, labelled with the website's
    // name and the transport.
    public static Task TestPrintAsync(string transport, string target, string mediaType, int columns)
        => RawPrinting.SendRawAsync(
            transport, target,
            TicketRenderer.TestTicket(ApiService.WebsiteName,
                TransportLabel(transport), mediaType, columns));

    /// <summary>
    /// Unknown transports are labelled with their own name.
    /// </summary>
    public static string TransportLabel(string transport) => transport switch
    {
        "network" => "network",
        "os" => "system printer",
        _ => transport,
    };
}
