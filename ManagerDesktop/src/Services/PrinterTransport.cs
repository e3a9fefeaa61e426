/*
 * String names for the two printer transports: operating system and network.
 */
namespace ManagerDesktop.Services;

public static class PrinterTransport
{
    public const string Os      = "os";
    public const string Network = "network";
}
