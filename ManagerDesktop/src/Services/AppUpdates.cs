using System;
using System.Threading;
using System.Threading.Tasks;

namespace ManagerDesktop.Services;

/// <summary>
/// The updater both programs use: where each one's releases are, the background check at start,
/// and the check, download and install behind the Help menu.
/// </summary>
public static class AppUpdates
{
    private static readonly IAppUpdater Updater = new AppUpdater();
    private static string _channel = "";

    /// <summary>The program's name as the update screens say it.</summary>
    public static string AppName { get; private set; } = "";

    /// <summary>The newer version the start-up check found; null while none is known.</summary>
    public static string? Latest { get; private set; }

    /// <summary>Raised, off the UI thread, when <see cref="Latest"/> changes.</summary>
    public static event Action? Changed;

    /// <summary>Each program has its own releases, named by its channel.</summary>
    public static void Configure(string appName, string channel)
    {
        AppName = appName;
        _channel = channel;
    }

    public static bool IsInstalled => Updater.IsInstalled;

    /// <summary>The releases are served beside the API the program signs in to, one folder a channel.</summary>
    private static string Feed => $"{ApiService.BaseUrl}/updates/{_channel}";

    /// <summary>The page with the installers, for a copy that cannot update itself.</summary>
    public static string DownloadPage => $"{PublicUrls.WebsiteOrigin}/download/{_channel}";

    /// <summary>
    /// Looks for a newer version in the background, for the banner. A copy not installed by the
    /// installer has no update to look for, so nothing runs; a failed check just shows no banner.
    /// </summary>
    public static void Start()
    {
        if (!IsInstalled) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var version = await CheckAsync();
                if (version == null) return;
                Latest = version;
                Changed?.Invoke();
            }
            catch (Exception) { }
        });
    }

    /// <summary>The newer version, or null when this copy is the newest.</summary>
    public static Task<string?> CheckAsync() => Updater.CheckAsync(Feed);

    /// <summary>Downloads what the last check found; a cancel ends in OperationCanceledException.</summary>
    public static Task DownloadAsync(Action<int> progress, CancellationToken cancel) =>
        Updater.DownloadAsync(progress, cancel);

    /// <summary>The update is applied once the program has quit, and the program opens again.</summary>
    public static void InstallAfterExit() => Updater.InstallAfterExit();
}
