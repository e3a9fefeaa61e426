using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrintingDesktop;

/// <summary>
/// Keeps this app to one copy.
///
/// The first copy holds a named mutex and keeps an event open. A later start finds
/// the mutex held and signals the event to wake that copy before exiting itself.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    readonly string _name;
    readonly EventWaitHandle? _openAgain;
    readonly ManualResetEvent _stop = new(false);
    Mutex? _running;
    bool _owned;

    public SingleInstance(string name)
    {
        _name = name;
        // Only Windows gets the event; elsewhere Claim always succeeds and Listen and
        // AskRunningCopyToOpen do nothing.
        if (OperatingSystem.IsWindows())
            _openAgain = new EventWaitHandle(false, EventResetMode.AutoReset,
                @"Local\" + name + ".open-again");
    }

    /// <summary>Take the running-copy mutex. False means another copy already has it.</summary>
    public bool Claim()
    {
        if (!OperatingSystem.IsWindows())
            return true;
        // Named with Local\ so copies in the same login session compete for it.
        _running ??= new Mutex(false, @"Local\" + _name);
        try
        {
            // A zero timeout never blocks. Ownership belongs to this thread, and releasing the
            // mutex from another thread throws, which Dispose swallows.
            _owned = _running.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // A copy that ended without releasing the mutex (crash) is still gone.
            _owned = true;
        }
        return _owned;
    }

    /// <summary>Wake the running copy up, letting it bring its window to the front.</summary>
    public void AskRunningCopyToOpen()
    {
        if (_openAgain == null)
            return;
        LetOtherCopiesComeForward();
        // The event is auto-reset, so each Set wakes the listener once.
        _openAgain.Set();
    }

    /// <summary>Open-again requests arrive on a background thread; <paramref name="openAgain"/>
    /// has to hop onto the GUI thread itself before showing the window.</summary>
    public void Listen(Action openAgain)
    {
        var handle = _openAgain;
        if (handle == null)
            return;
        // Order matters: WaitAny returns 0 only for open-again, so signalling _stop ends the loop.
        var handles = new WaitHandle[] { handle, _stop };
        var listener = new Thread(() =>
        {
            try
            {
                while (WaitHandle.WaitAny(handles) == 0)
                    openAgain();
            }
            catch (ObjectDisposedException) { }
        })
        {
            // A background thread so the listener never keeps the process alive.
            IsBackground = true,
            Name = "Open again"
        };
        listener.Start();
    }

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>Windows only lets a process bring its window forward when allowed to,
    /// so this copy allows every other copy of the app to do so.</summary>
    static void LetOtherCopiesComeForward()
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            using var self = Process.GetCurrentProcess();
            // The list includes this process, which is skipped below.
            foreach (var other in Process.GetProcessesByName(self.ProcessName))
            {
                using (other)
                    if (other.Id != self.Id)
                        AllowSetForegroundWindow(other.Id);
            }
        }
        catch { }
    }

    public void Dispose()
    {
        // Signalled before the handles are disposed so the listener leaves its wait first.
        _stop.Set();
        _openAgain?.Dispose();
        if (_owned)
            try { _running?.ReleaseMutex(); } catch { }
        _owned = false;
        _running?.Dispose();
        _stop.Dispose();
    }
}
