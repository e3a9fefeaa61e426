using System.Runtime.InteropServices;

namespace ManagerDesktop.Services;

/// <summary>
/// Tells a Store install apart from a sideloaded copy and carries the Store-only
/// plumbing to go with that.
///
/// <para>
/// The Store build is updated by the Store, not by this app. The restart
/// arranged in <see cref="ReopenAfterUpdate"/> reopens the app once that
/// update is done.
/// </para>
/// </summary>
public static class MicrosoftStore
{
    // Flags for RegisterApplicationRestart.
    private const int RestartNoCrash = 0x1;
    private const int RestartNoHang = 0x2;
    private const int RestartNoReboot = 0x8;

    /// <summary>
    /// This is set only through PretendForTests; while it is non-null it replaces the detected name
    /// for the whole process.
    /// </summary>
    private static string? _forTests;

    /// <summary>
    /// The package family name under MSIX, or <c>null</c> for a sideloaded copy.
    ///
    /// <para>
    /// Read once. MSIX packages are immutable: the name cannot change for the life
    /// of the process, and a sideloaded install answers the same way on every call,
    /// so a single cached answer is an answer for the whole process.
    /// </para>
    /// </summary>
    public static string? FamilyName => _forTests ?? Detected.Value;

    /// <summary>Whether this copy can be updated by the Store rather than by this app.</summary>
    public static bool IsStoreCopy => FamilyName != null;

    /// <summary>The product page the update prompt opens instead of trying to update.</summary>
    public static string AppPage => "ms-windows-store://pdp/?PFN=" + FamilyName;

    /// <summary>
    /// Reopens the app once the update that was about to be applied has finished.
    ///
    /// <para>
    /// A Store install cannot simply launch this copy again: the new one already
    /// has its own activation on the way, and two activations race for the
    /// single-instance check. Registering a restart lets the system bring the app
    /// back with the given arguments once it has been closed for the update; it is
    /// not restarted after a crash, a hang or a reboot.
    /// </para>
    /// </summary>
    public static void ReopenAfterUpdate(string arguments)
    {
        // A name set for tests never registers a real restart.
        if (!IsStoreCopy || _forTests != null)
            return;

        try
        {
            // An empty argument string is passed as null, so the app is restarted with no command
            // line.
            RegisterApplicationRestart(
                arguments.Length > 0 ? arguments : null,
                RestartNoCrash | RestartNoHang | RestartNoReboot);
        }
        catch
        {
            // A failed registration only means the owner opens the app by hand.
        }
    }

    /// <summary>Test seam: pretends this is (or is not) running as a Store package.</summary>
    internal static void PretendForTests(string? familyName) => _forTests = familyName;

    private static string? Read()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            uint length = 0;

            // A sideloaded copy has no package identity and gets another error
            // back. Only ERROR_INSUFFICIENT_BUFFER with a non-zero length means
            // there is a family name to read.
            if (GetCurrentPackageFamilyName(ref length, null) != ErrorInsufficientBuffer || length == 0)
                return null;

            // length now holds the size the first call reported, which includes the terminating
            // null.
            var name = new char[length];
            if (GetCurrentPackageFamilyName(ref length, name) != 0)
                return null;

            // The length counts the terminating null, which .NET strings never carry.
            return new string(name, 0, (int)length - 1);
        }
        catch
        {
            return null;
        }
    }

    // ERROR_INSUFFICIENT_BUFFER (122): the answer to a size query made with no
    // buffer when a family name exists.
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Lazy's default mode runs Read only once, even when several threads ask for it at the same
    /// time.
    /// </summary>
    private static readonly Lazy<string?> Detected = new(Read);

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref uint packageFamilyNameLength,
                                                          [Out] char[]? packageFamilyName);

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string? commandLine, int flags);
}
