using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ManagerDesktop.Services;

/// <summary>
/// Raw access to the machine's own print queues — the same ones Windows shows in
/// Devices and Printers and macOS shows under System Settings. Enumerating and
/// sending raw ESC/POS bytes never depends on a vendor SDK being present.
///
/// Kept in ManagerCore instead of ManagerDesktop so the status-code reading below
/// can be run against recorded responses under `dotnet test`.
/// </summary>
public static class LocalPrinters
{
    /// <summary>Driver version 4: the XPS-based print model, which does not pass raw bytes through.</summary>
    private const uint XpsModelDriver = 4;

    /// <summary>
    /// Printing was paused by the user. A paused queue still accepts jobs and just
    /// waits, so a ticket sent to one looks like it was printed.
    /// </summary>
    private const uint PrinterStatusPaused = 0x1;

    /// <summary>PRINTER_STATUS_OFFLINE.</summary>
    private const uint PrinterStatusOffline = 0x80;

    /// <summary>PRINTER_STATUS_NOT_AVAILABLE.</summary>
    private const uint PrinterStatusNotAvailable = 0x1000;

    /// <summary>PRINTER_ATTRIBUTE_WORK_OFFLINE — the queue holds documents until it leaves offline mode.</summary>
    private const uint PrinterAttributeWorkOffline = 0x000000400;

    #region Win32

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr hPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOW di);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int count, out int written);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinterDriver(IntPtr hPrinter, string environment,
        int level, IntPtr pDriverInfo, int cbBuf, out int pcbNeeded);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string name, int level,
        IntPtr pPrinterEnum, int cbBuf, out int pcbNeeded, out int pcReturned);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DOCINFOW
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDataType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DRIVER_INFO_2
    {
        public uint cVersion;
        public IntPtr pName, pEnvironment, pDriverPath, pDataFile, pConfigFile;
    }

    /// <summary>
    /// Status and Attributes drive the health check: a queue can hold an otherwise
    /// complete job while paused, offline, or held by "use printer offline".
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        public IntPtr pServerName, pPrinterName, pShareName, pPortName, pDriverName;
        public IntPtr pComment, pLocation, pDevMode, pSepFile, pPrintProcessor;
        public IntPtr pDatatype, pParameters, pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_4
    {
        public IntPtr pPrinterName, pServerName;
        public uint Attributes;
    }
    #endregion

    /// <summary>Printer names available to this machine (local queues and network printers it can reach).</summary>
    public static List<string> List()
    {
        try
        {
            // Any failure, a missing lpstat included, gives an empty list instead of an exception.
            if (OperatingSystem.IsWindows()) return ListWindows();
            return ListCups();
        }
        catch { return new List<string>(); }
    }

    /// <summary>Send raw ESC/POS bytes to a printer as a RAW job.</summary>
    public static Task SendRawAsync(string printerName, byte[] data)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            throw new InvalidOperationException("No printer selected for this agent.");
        if (OperatingSystem.IsWindows())
            return Task.Run(() => { if (OperatingSystem.IsWindows()) SendRawWindows(printerName, data); });
        return SendRawCupsAsync(printerName, data);
    }

    /// <summary>
    /// Whether `printerName` will run the ESC/POS bytes Windows hands it.
    ///
    /// Windows will happily accept a RAW job and send the cutter and drawer-kick
    /// command to a full document driver, printing an empty page instead of failing.
    /// A shared printer (`\\server\queue`) is left alone.
    /// </summary>
    public static bool AcceptsRaw(string printerName)
    {
        // Empty names and shared queues get true, so only a local queue whose driver reads as
        // version 4 is ever refused.
        if (string.IsNullOrWhiteSpace(printerName) || printerName.StartsWith(@"\\")) return true;
        // RAW is Windows-only and CUPS is raw by nature, so a driver cannot be ruled in or out.
        if (!OperatingSystem.IsWindows()) return true;
        try { return AcceptsRawWindows(printerName); }
        // An unreadable queue will say so when it is printed to; don't block on it here.
        catch { return true; }
    }

    /// <summary>Shown over a driver that cannot take receipt-printer commands.</summary>
    public static string RawRefusedMessage(string printerName) =>
        $"“{printerName}” can't print tickets: its Windows driver only takes documents, not receipt-printer commands.";

    /// <summary>Why ticket bytes cannot reach the printer right now, or `""` if the spooler sees it as healthy.</summary>
    public static string UnreachableReason(string printerName)
    {
        // Empty and shared names return "" because no state is read for them. "" means nothing is
        // known to be wrong, not that the queue was checked.
        if (string.IsNullOrWhiteSpace(printerName) || printerName.StartsWith(@"\\")) return "";
        try
        {
            return OperatingSystem.IsWindows()
                ? UnreachableWindows(printerName)
                : CupsUnreachableMessage(CupsStatus(printerName), printerName);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Reads a Win32 PRINTER_STATUS together with the queue's attributes. A held
    /// queue is reported first; after that the offline and not-available bits
    /// describe the printer itself.
    /// Internal so the queue policy can be exercised without a Windows host.
    /// </summary>
    internal static string UnreachableMessage(uint status, uint attributes, string printerName)
    {
        // The held check runs first, so a queue that is both paused and offline reports the pause,
        // which the user can undo from Windows.
        string held = QueueHeldMessage(status, attributes, printerName);
        if (held.Length > 0) return held;

        // Either bit alone is enough: a status of 0x80, 0x1000 or 0x1080 gives the same message.
        if ((status & (PrinterStatusOffline | PrinterStatusNotAvailable)) != 0)
            return $"“{printerName}” is offline — switched off, asleep, or not on this network.";

        return "";
    }

    /// <summary>
    /// Paused and work-offline queues accept a job and just keep it. The ticket
    /// looks printed, which is exactly the failure an owner cannot see from the
    /// till — so flag those before they turn into that.
    /// </summary>
    internal static string QueueHeldMessage(uint status, uint attributes, string printerName)
    {
        // Work-offline is checked before paused, so a queue with both set reports "Use printer
        // offline".
        if ((attributes & PrinterAttributeWorkOffline) != 0)
            return $"“{printerName}” is set to “Use printer offline” in Windows, so tickets would wait in the queue instead of printing.";
        if ((status & PrinterStatusPaused) != 0)
            return $"“{printerName}” is paused in Windows, so tickets would wait in the queue instead of printing.";
        return "";
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool AcceptsRawWindows(string printerName)
    {
        // A queue that cannot be opened is let through here; SendRawWindows reports the open error
        // when it prints.
        if (!OpenPrinter(printerName, out IntPtr h, IntPtr.Zero)) return true;
        try { return DriverVersion(h) != XpsModelDriver; }
        finally { ClosePrinter(h); }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string UnreachableWindows(string printerName)
    {
        if (!OpenPrinter(printerName, out IntPtr h, IntPtr.Zero)) return "";
        try { return UnreachableOpen(h, printerName); }
        finally { ClosePrinter(h); }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string UnreachableOpen(IntPtr hPrinter, string printerName)
    {
        if (!TryReadState(hPrinter, out uint status, out uint attributes)) return "";
        return UnreachableMessage(status, attributes, printerName);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string QueueHeldOpen(IntPtr hPrinter, string printerName)
    {
        if (!TryReadState(hPrinter, out uint status, out uint attributes)) return "";
        return QueueHeldMessage(status, attributes, printerName);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool TryReadState(IntPtr hPrinter, out uint status, out uint attributes)
    {
        status = 0; attributes = 0;
        // This is a size query: with no buffer the call fails and only reports how many bytes
        // level 2 needs. Zero means the queue could not be read, and the caller then reports
        // nothing.
        GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out int needed);
        if (needed <= 0) return false;
        IntPtr buf = Marshal.AllocHGlobal(needed);
        try
        {
            if (!GetPrinter(hPrinter, 2, buf, needed, out _)) return false;
            PRINTER_INFO_2 info = Marshal.PtrToStructure<PRINTER_INFO_2>(buf);
            status = info.Status;
            attributes = info.Attributes;
            return true;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static uint DriverVersion(IntPtr hPrinter)
    {
        // A null environment asks for the driver of this machine's own environment. Any failure
        // returns 0, which is never 4, so an unreadable driver counts as accepting raw.
        GetPrinterDriver(hPrinter, null!, 2, IntPtr.Zero, 0, out int needed);
        if (needed <= 0) return 0;
        IntPtr buf = Marshal.AllocHGlobal(needed);
        try
        {
            if (!GetPrinterDriver(hPrinter, null!, 2, buf, needed, out _)) return 0;
            return Marshal.PtrToStructure<DRIVER_INFO_2>(buf).cVersion;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    #region Windows spooler

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static List<string> ListWindows()
    {
        var names = new List<string>();
        const int PRINTER_ENUM_LOCAL = 2, PRINTER_ENUM_CONNECTIONS = 4;
        // The first call passes no buffer only to learn the size in `needed`; the second call
        // fills it. Level 4 carries just the name, server and attributes.
        EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null!, 4, IntPtr.Zero, 0, out int needed, out _);
        if (needed <= 0) return names;
        IntPtr buf = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null!, 4, buf, needed, out _, out int returned))
                return names;
            int size = Marshal.SizeOf<PRINTER_INFO_4>();
            for (int i = 0; i < returned; i++)
            {
                // The structs sit back to back at the start of the buffer, and the strings they
                // point to live later in the same buffer, so each name is copied out before the
                // buffer is freed.
                var info = Marshal.PtrToStructure<PRINTER_INFO_4>(buf + i * size);
                string? n = Marshal.PtrToStringUni(info.pPrinterName);
                if (!string.IsNullOrEmpty(n)) names.Add(n!);
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return names;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void SendRawWindows(string printerName, byte[] data)
    {
        if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
            throw new InvalidOperationException($"Cannot open printer \"{printerName}\" (error {Marshal.GetLastWin32Error()}).");
        IntPtr buf = IntPtr.Zero;
        try
        {
            // The driver and queue checks run before StartDocPrinter, so a ticket refused here
            // never leaves a job behind in the spooler.
            if (DriverVersion(hPrinter) == XpsModelDriver)
                throw new InvalidOperationException(RawRefusedMessage(printerName));

            string held = QueueHeldOpen(hPrinter, printerName);
            if (held.Length > 0) throw new InvalidOperationException(held);

            var di = new DOCINFOW { pDocName = "Kitchen ticket", pOutputFile = null, pDataType = "RAW" };
            if (!StartDocPrinter(hPrinter, 1, di))
                throw new InvalidOperationException($"StartDocPrinter failed (error {Marshal.GetLastWin32Error()}).");
            try
            {
                if (!StartPagePrinter(hPrinter))
                    throw new InvalidOperationException($"StartPagePrinter failed (error {Marshal.GetLastWin32Error()}).");
                // The nested finally blocks end the page before the document and close the handle
                // last, mirroring the Start calls; each End runs only if its Start succeeded.
                try
                {
                    buf = Marshal.AllocHGlobal(data.Length);
                    Marshal.Copy(data, 0, buf, data.Length);
                    // A call that returns true but writes fewer bytes is also treated as a
                    // failure, so the caller never takes a partial ticket as sent.
                    if (!WritePrinter(hPrinter, buf, data.Length, out int written) || written != data.Length)
                        throw new InvalidOperationException($"WritePrinter wrote {written} of {data.Length} bytes " +
                                                            $"(error {Marshal.GetLastWin32Error()}).");
                }
                finally { EndPagePrinter(hPrinter); }
            }
            finally { EndDocPrinter(hPrinter); }
        }
        finally
        {
            // buf stays Zero when the failure came before allocation, so freeing is skipped then.
            // It is freed only after EndDocPrinter has returned.
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            ClosePrinter(hPrinter);
        }
    }
    #endregion

    #region macOS / Linux CUPS

    private static List<string> ListCups()
    {
        var output = RunCommand("lpstat", "-e", null, out _);
        return ParseCupsDestinations(output);
    }

    /// <summary>
    /// Parses `lpstat -e` output. Internal so it can be exercised without CUPS installed.
    /// </summary>
    internal static List<string> ParseCupsDestinations(string lpstatOutput)
    {
        var names = new List<string>();
        // Null input gives an empty list. Trim also drops the \r of CRLF line ends, and blank
        // lines are skipped, so each non-empty line becomes one destination name.
        foreach (var line in (lpstatOutput ?? "").Split('\n'))
        {
            var n = line.Trim();
            if (!string.IsNullOrEmpty(n)) names.Add(n);
        }
        return names;
    }

    /// <summary>
    /// CUPS queue names cannot hold quotes or backslashes; dropping them keeps a name
    /// from breaking out of its quoted argument.
    /// </summary>
    private static string CupsName(string printerName) =>
        (printerName ?? "").Replace("\"", "").Replace("\\", "");

    /// <summary>Argument string for `lpstat -p` — matches the queue's print state.</summary>
    internal static string CupsStatusArgs(string printerName) => $"-p \"{CupsName(printerName)}\"";

    /// <summary>
    /// Reads the CUPS print state for a queue, or `""` if the host can't tell —
    /// CUPS isn't installed (ManagerCore under `dotnet test`) or lpstat is missing.
    /// </summary>
    private static string CupsStatus(string printerName)
    {
        // CUPS prints "disabled since …" on stdout for a stopped queue regardless
        // of the exit code, so the message the user already recognises from
        // `lpstat -p` is the signal to surface.
        return RunCommand("lpstat", CupsStatusArgs(printerName), null, out _);
    }

    /// <summary>
    /// A queue stopped with `cupsdisable` still accepts jobs — they sit there until
    /// someone notices the ticket never printed. This is the CUPS counterpart of a
    /// paused Windows queue.
    /// </summary>
    internal static string CupsQueueHeldMessage(string lpstatOutput, string printerName)
    {
        // A stopped queue reads "printer … disabled since …".
        if ((lpstatOutput ?? "").Contains(" disabled since", StringComparison.Ordinal))
            return $"“{printerName}” is stopped in the print system, so tickets would wait in the queue instead of printing.";
        return "";
    }

    /// <summary>
    /// Maps `lpstat -p` output to the reason a ticket cannot print, or `""` when the
    /// queue looks fine.
    ///
    /// CUPS keeps a queue looking healthy after the backend behind it (IPP, socket,
    /// dnssd) has given up, so these phrases are read from the `lpstat -p` output.
    /// </summary>
    internal static string CupsUnreachableMessage(string lpstatOutput, string printerName)
    {
        // A stopped queue is reported as stopped even when the output also carries one of the
        // backend phrases.
        string held = CupsQueueHeldMessage(lpstatOutput, printerName);
        if (held.Length > 0) return held;

        string s = lpstatOutput ?? "";
        // Matching is by case-insensitive substring, so "offline" anywhere in the output counts.
        // The first match wins, and every match gives the same text.
        foreach (string reason in CupsUnreachableReasons)
            if (s.Contains(reason, StringComparison.OrdinalIgnoreCase))
                return $"“{printerName}” is not responding — switched off, asleep, or not on this network.";

        return "";
    }

    internal static string CupsPrintArgs(string printerName) => $"-d \"{CupsName(printerName)}\" -o raw";

    private static Task SendRawCupsAsync(string printerName, byte[] data)
    {
        return Task.Run(() =>
        {
            // lp returns 0 once anything has been added to the queue, so it cannot
            // surface this on its own.
            string reason;
            // A failed status read does not block printing; only a "disabled since" match stops
            // the job before lp runs.
            try { reason = CupsQueueHeldMessage(CupsStatus(printerName), printerName); }
            catch { reason = ""; }
            if (reason.Length > 0) throw new InvalidOperationException(reason);

            // `-o raw` hands the bytes to the printer without CUPS filtering them.
            string output = RunCommand("lp", CupsPrintArgs(printerName), data, out int code);
            // An lp that is still running after the wait in RunCommand comes back as -1, so it is
            // reported as a failure too.
            if (code != 0)
                throw new InvalidOperationException($"lp exited {code} for printer \"{printerName}\": {output.Trim()}");
        });
    }
    #endregion

    /// <summary>
    /// Backend errors CUPS records next to an otherwise healthy-looking queue.
    /// </summary>
    private static readonly string[] CupsUnreachableReasons =
        { "not responding", "unable to connect", "offline", "waiting for printer to become available" };

    private static string RunCommand(string exe, string args, byte[]? stdin, out int exitCode)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdin != null,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var proc = System.Diagnostics.Process.Start(psi);
        if (proc == null) { exitCode = -1; return ""; }
        if (stdin != null)
        {
            // Disposing the stream closes lp's stdin, and lp sees the end of the ticket only then,
            // so this has to happen before the output is read.
            using var s = proc.StandardInput.BaseStream;
            s.Write(stdin, 0, stdin.Length);
            s.Flush();
        }
        // Both streams are read while the process runs, so the wait below is not held up by them.
        var stdout = proc.StandardOutput.ReadToEndAsync();
        var stderr = proc.StandardError.ReadToEndAsync();
        // The wait gives up after 20 seconds without killing the process; one still running then
        // reports exit code -1, with no output.
        proc.WaitForExit(20000);
        exitCode = proc.HasExited ? proc.ExitCode : -1;
        // Stdout and stderr are joined, so phrase matching and error messages see both streams.
        return proc.HasExited ? stdout.Result + stderr.Result : "";
    }
}
