using System;
using System.Linq;
using System.Reflection;

namespace ManagerDesktop.Services;

/// <summary>
/// The setup both programs run before their first window: which server to talk to, and the state
/// on disk that nothing else loads.
/// </summary>
public static class DesktopStartup
{
    /// <summary>The setting that, when set, overrides the server address built into the program.</summary>
    private const string ServerUrlVariable = "MANAGER_SERVER_URL";

    /// <summary>The server address built into the program, set by its Program from its own assembly.</summary>
    public static string? BuiltInUrl { get; set; }

    /// <summary>The head's build writes the server address as assembly metadata "ServerUrl".</summary>
    public static string? ReadBuiltInUrl(Assembly assembly) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ServerUrl")?.Value;

    /// <summary>Null when ready; otherwise what went wrong, for the sign-in screen.</summary>
    public static string? Run()
    {
        var setting = Environment.GetEnvironmentVariable(ServerUrlVariable);
        var url = (string.IsNullOrWhiteSpace(setting) ? BuiltInUrl : setting)?.Trim() ?? "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            return $"no server address is set (set {ServerUrlVariable} to the server's http:// or https:// address).";
        // ApiService joins paths by concatenation, so a trailing slash would double up.
        ApiService.BaseUrl = url.TrimEnd('/');

        try
        {
            var folder = AppPaths.DataFolder();
            ReceiptPrinters.Load(folder);
            UnattendedPrinting.Load(folder);
        }
        catch (Exception e)
        {
            return "the data folder could not be read: " + e.Message;
        }
        return null;
    }
}
