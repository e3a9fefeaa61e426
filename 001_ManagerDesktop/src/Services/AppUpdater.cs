using Velopack;
using Velopack.Sources;

namespace ManagerDesktop.Services;

public static class PrinterTransport
{
    public const string Os      = "os";
    public const string Network = "network";
}

public interface IAppUpdater
{
    bool IsInstalled { get; }
    Task<string?> CheckAsync(string feedUrl);
    /// <summary>
    /// progress receives whole numbers, and cancel is passed in so the caller can stop the
    /// download.
    /// </summary>
    Task DownloadAsync(Action<int> progress, CancellationToken cancel);
    void InstallAfterExit();
}
