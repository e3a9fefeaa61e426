using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

/// <summary>
/// Printing with no one signed in. A paired machine keeps its device token on disk and exchanges it
/// for a print-agent session, so it can print after a restart without anybody logging in.
/// </summary>
public static class UnattendedPrinting
{
    private const string FileName = "print_device.json";
    /// <summary>
    /// StillStarting reads this without a lock.
    /// </summary>
    private static volatile Func<bool>? _startingUntil;

    /// <summary>
    /// A token of only whitespace counts as unpaired.
    /// </summary>
    public static bool IsPaired { get => !string.IsNullOrWhiteSpace(DeviceToken); }

    /// <summary>
    /// This reads a folder's pairing without touching the loaded state; any read or parse error
    /// counts as unpaired.
    /// </summary>
    public static bool PairedIn(string folder)
    {
        try
        {
            var path = Path.Combine(folder, FileName);
            if (!File.Exists(path)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("device_token", out var t)
                && t.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(t.GetString());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Load the pairing left by an earlier run — this is what lets the machine start printing
    /// with nobody signed in.</summary>
    public static void Load(string folder)
    {
        // The path is set even when no file exists, so a later Save writes there.
        _path = Path.Combine(folder, FileName);
        try
        {
            if (!File.Exists(_path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(_path));
            if (doc.RootElement.TryGetProperty("device_token", out var t))
                DeviceToken = t.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("device_id", out var id))
                DeviceId = id.GetString() ?? "";
        }
        catch
        {
            // An unreadable file or a non-string token clears only the token, and DeviceId keeps
            // what was read before the error.
            DeviceToken = "";
        }
    }

    /// <summary>Persist a successful pairing.</summary>
    public static void Save(string id, string token)
    {
        // The fields are set before the write, so the pairing holds for this run even when the
        // write fails or Load never ran.
        DeviceId = id ?? "";
        DeviceToken = token ?? "";
        if (string.IsNullOrEmpty(_path)) return;
        try { File.WriteAllText(_path, JsonSerializer.Serialize(new { device_id = DeviceId, device_token = DeviceToken })); }
        catch { }
    }

    /// <summary>Forget the pairing and delete its file.</summary>
    public static void Forget()
    {
        // Memory is cleared first, so the pairing is gone even if deleting the file fails.
        DeviceToken = "";
        DeviceId = "";
        RunningUnattended = false;
        if (string.IsNullOrEmpty(_path)) return;
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch { }
    }

    /// <summary>Make sure this machine is paired, then turn on starting with Windows.</summary>
    public static async Task EnsureArmed()
    {
        if (!Autostart.Supported) return;
        // Starting with Windows is turned on only once the machine holds a pairing.
        if (!await BindOrPair()) return;
        Autostart.Enable();
    }

    /// <summary>Keep the current pairing while the server still knows the device; otherwise register a
    /// new print agent. Only a server that no longer knows the device drops the pairing — any other
    /// failure keeps it.</summary>
    internal static async Task<bool> BindOrPair()
    {
        if (IsPaired)
        {
            if (string.IsNullOrEmpty(DeviceId))
            {
                // A token with no id cannot be claimed, so it is dropped and a fresh agent is
                // registered below.
                Forget();
            }
            else
            {
                try { await ApiService.ClaimPrintAgent(DeviceId); }
                catch (ApiException e) when (e.StatusCode == 404 && e.Message == "device not found")
                {
                    Forget(); // server no longer knows this device — register fresh
                }
                catch { }
            }
        }
        if (IsPaired) return true;

        CreatePrintAgentResult? paired;
        try { paired = await ApiService.CreatePrintAgent(new { name = WsService.DeviceLabel() }); }
        catch { return false; }

        // Nothing is saved unless a token came back.
        if (paired is null || string.IsNullOrEmpty(paired.token)) return false;
        Save(paired.id, paired.token);
        return true;
    }

    /// <summary>Stop being a printer: delete the print agent on the server, forget the pairing and turn
    /// off starting with Windows.</summary>
    public static async Task Unpair()
    {
        // The id is read before Forget clears it. A failed server delete still forgets locally.
        var id = DeviceId;
        if (!string.IsNullOrEmpty(id)) { try { await ApiService.DeletePrintAgent(id); } catch { } }
        Forget();
        Autostart.Disable();
    }

    /// <summary>Raised when the server refuses the device token.</summary>
    public static event Action? CredentialRefused;

    /// <summary>Whether to exchange the device token for a print-agent session before connecting: always
    /// when the current token has lapsed, never on the first attempt otherwise, and on a retry when the
    /// last attempt was refused or a print-agent token is already in use.</summary>
    internal static bool ShouldExchange(string? token, WsService.ConnectAttempt attempt, DateTimeOffset now)
    {
        // Example: a lapsed token exchanges even on the first attempt. A fresh user token on a
        // retry exchanges only if the last attempt was refused.
        if (WsService.TokenLapsed(token, now, WsService.LapseMargin)) return true;
        if (attempt.First) return false;
        return attempt.Refused || WsService.TokenRole(token) == "print_agent";
    }

    /// <summary>Before a connect attempt, swap in a fresh print-agent session when
    /// <see cref="ShouldExchange"/> says so. A network error is silent (retry later); a refused device
    /// token clears the pairing and stops the socket.</summary>
    public static async Task BeforeConnect(WsService.ConnectAttempt attempt)
    {
        if (!IsPaired) return;
        if (!ShouldExchange(WsService.CurrentToken, attempt, DateTimeOffset.UtcNow)) return;
        PrintAgentSessionResult r;
        try { r = await ExchangeAsync(); }
        catch { return; }  // unreachable — retry on the next attempt
        if (r.Revoked)
        {
            Refused();
            // With the pairing gone there is no credential left to connect with, so the socket is
            // stopped instead of retrying.
            WsService.Stop();
            return;
        }
        if (r.Session is null) return;
        WsService.SocketToken = r.Session.token;
        RunningUnattended = true;
    }

    /// <summary>A device token the server refused can only be replaced, never retried: forget the
    /// pairing, turn off starting with Windows and tell listeners.</summary>
    private static void Refused()
    {
        Forget();
        Autostart.Disable();
        CredentialRefused?.Invoke();
    }

    /// <summary>Keep trying to start printing until it starts, the pairing is gone, or somebody signs
    /// in — waiting 5 seconds at first, doubling up to a minute.</summary>
    public static async Task KeepTryingToStart(Func<bool> somebodySignedIn)
    {
        _startingUntil = somebodySignedIn;
        try
        {
            TimeSpan delay = TimeSpan.FromSeconds(5);
            while (IsPaired && !somebodySignedIn())
            {
                if (await TryStartUnattended()) return;
                // A refused token clears the pairing inside TryStartUnattended, so the loop stops
                // here instead of waiting.
                if (!IsPaired) return;
                await Task.Delay(delay);
                // The waits between attempts go 5, 10, 20, 40, 60, 60 … seconds.
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 60));
            }
        }
        finally
        {
            // Cleared on every exit, so StillStarting turns false once the loop ends.
            _startingUntil = null;
        }
    }

    /// <summary>True while printing runs on a print-agent session.</summary>
    public static bool RunningUnattended { get; private set; }

    /// <summary>True while <see cref="KeepTryingToStart"/> is still trying and nobody has signed in.</summary>
    public static bool StillStarting => IsPaired && _startingUntil is { } f && !f();

    /// <summary>Exchange the device token for a session and start printing; true when printing
    /// started.</summary>
    public static async Task<bool> TryStartUnattended()
    {
        if (!IsPaired) return false;
        PrintAgentSessionResult result;
        try { result = await ExchangeAsync(); }
        catch { return false; } // unreachable
        if (result.Revoked) { Refused(); return false; }
        if (result.Session is null) return false;

        // The session token and the flag are set before the print agent, socket and probe start.
        ApiService.Token = result.Session.token;
        RunningUnattended = true;
        PrintAgent.Install();
        WsService.Start(result.Session.restaurant_id);
        PrinterProbe.Start();
        return true;
    }

    /// <summary>Exchange the device token for a print-agent session; 401 or 403 marks the token as
    /// revoked.</summary>
    private static async Task<PrintAgentSessionResult> ExchangeAsync()
    {
        try
        {
            var session = await ApiService.ExchangePrintAgentToken(DeviceToken);
            return new PrintAgentSessionResult { Session = session };
        }
        catch (ApiException e) when (e.StatusCode == 401 || e.StatusCode == 403)
        {
            return new PrintAgentSessionResult { Revoked = true };
        }
    }

    private static string _path = "";

    public static string DeviceToken { get; private set; } = "";

    public static string DeviceId { get; private set; } = "";

    private readonly struct PrintAgentSessionResult
    {
        public PrintAgentSession? Session { get; init; }
        public bool Revoked { get; init; }
    }
}
