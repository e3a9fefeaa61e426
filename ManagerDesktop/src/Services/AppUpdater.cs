using Velopack;
using Velopack.Sources;

namespace ManagerDesktop.Services;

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

/// <summary>
/// Velopack behind <see cref="IAppUpdater"/>: a check remembers what it found, so the download and
/// the install act on that release.
/// </summary>
public sealed class AppUpdater : IAppUpdater
{
    private UpdateManager? _manager;
    private UpdateInfo? _found;

    /// <summary>
    /// Velopack knows its install only after VelopackApp.Build().Run() at start; a copy run from a
    /// build folder has no installed version.
    /// </summary>
    public bool IsInstalled =>
        Velopack.Locators.VelopackLocator.IsCurrentSet
        && Velopack.Locators.VelopackLocator.Current.CurrentlyInstalledVersion != null;

    public async Task<string?> CheckAsync(string feedUrl)
    {
        _manager = new UpdateManager(new SimpleWebSource(feedUrl));
        _found = await _manager.CheckForUpdatesAsync();
        return _found?.TargetFullRelease.Version.ToString();
    }

    public async Task DownloadAsync(Action<int> progress, CancellationToken cancel)
    {
        if (_manager == null || _found == null)
            throw new InvalidOperationException("There is no newer version to download.");
        try
        {
            await _manager.DownloadUpdatesAsync(_found, progress, cancel);
        }
        catch (Exception) when (cancel.IsCancellationRequested)
        {
            // However the download gave up, a cancel is reported as one.
            throw new OperationCanceledException(cancel);
        }
    }

    public void InstallAfterExit()
    {
        if (_manager == null || _found == null)
            throw new InvalidOperationException("There is no downloaded version to install.");
        _manager.WaitExitThenApplyUpdates(_found.TargetFullRelease, silent: false, restart: true);
    }
}
