using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;
using ManagerDesktop.Services;

namespace ManagerDesktop
{
    // An exception nothing else will ever see - on a timer, or on a background
    // thread - would otherwise vanish silently, which in a stay-open background
    // program is where a problem that only shows up days in would go completely
    // unseen. It gets written down.
    public static class CrashGuard
    {
        // Past this size the log is rotated to crash.log.1.
        const long MaxLogBytes = 1024 * 1024;
        /// <summary>
        /// Serialises writers so threads crashing together neither interleave entries nor race the
        /// rotation.
        /// </summary>
        static readonly object Gate = new object();

        public static void InstallProcessHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Write("unhandled exception; the app is ending", e.ExceptionObject as Exception);

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Write("a background task failed and nothing awaited it", e.Exception);
                // Marked observed once it has been written down.
                e.SetObserved();
            };
        }

        // An exception escaping a UI callback is logged and handled, so the app carries on.
        public static void InstallUiHandler() =>
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                Write("an exception escaped a UI callback; the app carried on", e.Exception);
                // Handled, so the dispatcher does not pass it on and the app keeps running.
                e.Handled = true;
            };

        internal static void Write(string what, Exception ex)
        {
            try
            {
                lock (Gate)
                {
                    var folder = AppPaths.DataFolder();
                    Directory.CreateDirectory(folder);
                    var path = Path.Combine(folder, "crash.log");

                    var info = new FileInfo(path);
                    // Size is checked only before a write, so the log can pass 1 MiB by one entry.
                    // Only one older file is kept, and overwrite replaces the previous one.
                    if (info.Exists && info.Length > MaxLogBytes)
                    {
                        File.Move(path, path + ".1", overwrite: true);
                    }

                    File.AppendAllText(path,
                        $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {what}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
                }
            }
            catch
            {
                // The log exists to report a problem. It cannot be the problem.
            }
        }
    }
}
