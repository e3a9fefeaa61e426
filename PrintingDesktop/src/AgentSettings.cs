using ManagerDesktop.Services;

namespace PrintingDesktop
{
    /// <summary>What this printing device is set up to do.</summary>
    public static class AgentSettings
    {
        /// <summary>
        /// True when the restaurant has printers for this device to print to: the last list the
        /// main window pulled from the server holds at least one enabled printer.
        /// </summary>
        public static bool HasPrinters => OrderPrinters.All.Count > 0;
    }
}
