/*
 * Builds a fixed-width window that shows the app name and running version, then takes one of three
 * paths: a Microsoft Store copy gets a button to the Store page, a copy not set up by the
 * installer gets a notice, and any other copy checks for a newer version. ShowVersionInfo and
 * ShowUpdate both go through Open, which builds the dialog and starts Run; Run shows the window,
 * awaits Begin and then waits for the window to close. When a version is found, the update path
 * can let the caller refuse to quit, downloads with progress posted to the UI thread, arranges the
 * install and calls QuitApp. Say redraws the status line, link row and buttons for each step. The
 * _gone flag, set by the Close button, keeps later async steps from redrawing a closed window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Dialogs;

/// <summary>
/// The "Version Info" and "Update" windows: they show the running version,
/// check for a newer one and can download and install it.
/// </summary>
public sealed class UpdateDialog : DialogBase
{
    public const string VersionInfoTitle = "Version Info";
    public const string UpdateTitle = "Update to Latest Version";

    public const string StoreUpdates =
        "This copy came from the Microsoft Store, which installs new versions by itself. To look for one now, open this app's page in the Microsoft Store.";

    public const string OpenStoreLabel = "Open Microsoft Store";

    private readonly bool _startUpdate;
    private readonly Func<Task<bool>>? _mayQuit;
    private readonly TextBlock _status;
    private readonly TextBlock _note;
    private readonly ProgressBar _progress;
    private readonly StackPanel _linkRow;
    private readonly StackPanel _buttons;
    /// <summary>
    /// The version string found by the check, which is null until then; Update and ShowProgress do
    /// nothing while it is null.
    /// </summary>
    private string? _available;
    /// <summary>
    /// A new source is made for each download attempt, and both the Cancel and the Close buttons
    /// cancel it.
    /// </summary>
    private CancellationTokenSource? _download;
    private bool _gone;

    public static Task ShowVersionInfo(Visual owner, Func<Task<bool>>? mayQuit = null)
        => Open(owner, false, mayQuit).Shown;

    public static Task ShowUpdate(Visual owner, Func<Task<bool>>? mayQuit = null)
        => Open(owner, true, mayQuit).Shown;

    internal static UpdateDialog Open(Visual owner, bool startUpdate, Func<Task<bool>>? mayQuit)
    {
        var dialog = new UpdateDialog(startUpdate, mayQuit);
        // Shown is stored on the instance so that callers and tests can await the dialog's whole
        // life, from showing through checking to closing.
        dialog.Shown = dialog.Run(owner);
        return dialog;
    }

    // ----- What the tests read and press -----

    internal string StatusText => _status.Text ?? "";
    /// <summary>
    /// Reports an empty string while the note is hidden, because Say hides the note without
    /// clearing its text.
    /// </summary>
    internal string NoteText => _note.IsVisible ? (_note.Text ?? "") : "";
    internal bool ShowsLink => _linkRow.IsVisible;
    internal bool ShowsProgress => _progress.IsVisible;
    internal double ProgressValue => _progress.Value;

    internal IReadOnlyList<string> ButtonLabels =>
        _buttons.Children.OfType<Button>().Select(b => b.Content as string ?? "").ToList();

    /// <summary>
    /// Raises Click on the first button whose label matches exactly; First throws if no button has
    /// that label.
    /// </summary>
    internal void Press(string label) =>
        _buttons.Children.OfType<Button>().First(b => b.Content as string == label)
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Holds the Begin task, and stays null when the window had already closed by the time
    /// ShowDialog returned.
    /// </summary>
    internal Task? Running { get; private set; }
    internal Task Shown { get; private set; } = Task.CompletedTask;

    // ----- Construction -----

    private UpdateDialog(bool startUpdate, Func<Task<bool>>? mayQuit)
    {
        _startUpdate = startUpdate;
        _mayQuit = mayQuit;
        Width = 380;

        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 0 };

        panel.Children.Add(new TextBlock
        {
            Text = startUpdate ? UpdateTitle : VersionInfoTitle,
            FontSize = 16,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 12),
        });
        panel.Children.Add(new TextBlock
        {
            Text = AppUpdates.AppName,
            FontSize = 14,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Version " + AppVersion.Current,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 2, 0, 16),
        });

        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_status);
        _note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
            IsVisible = false,
        };
        panel.Children.Add(_note);

        _progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 6,
            Margin = new Thickness(0, 12, 0, 0),
            IsVisible = false,
        };
        panel.Children.Add(_progress);

        _linkRow = new StackPanel
        {
            Margin = new Thickness(0, 14, 0, 0),
            IsVisible = false,
        };
        _linkRow.Children.Add(new TextBlock
        {
            Text = "Or download the installer from our website and run it:",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.Gray,
            FontSize = 12,
        });
        _linkRow.Children.Add(DownloadLink.Create(12, null));
        panel.Children.Add(_linkRow);

        _buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 20, 0, 0),
        };
        panel.Children.Add(_buttons);

        Content = panel;
    }

    private async Task Run(Visual owner)
    {
        // The task from ShowDialog completes when the window closes, so a completed task means
        // there is nothing left to check.
        var closed = ShowDialog(owner);
        if (closed.IsCompleted)
        {
            return;
        }
        // Begin finishes before the close is awaited, so Shown completes only after the check or
        // update work and the close are both done.
        Running = Begin();
        await Running;
        await closed;
    }

    private async Task Begin()
    {
        // The Store case is tested first and shows no website link, only Close and the Store
        // button.
        if (MicrosoftStore.IsStoreCopy)
        {
            Say(StoreUpdates, false, CloseButton(), StoreButton());
            return;
        }

        if (!AppUpdates.IsInstalled)
        {
            Say("This copy was not installed with the installer, so it cannot update itself.", true,
                CloseButton());
            return;
        }

        Say("Checking for a newer version…", false, CloseButton());
        string? version;
        try
        {
            version = await AppUpdates.CheckAsync();
        }
        catch (Exception ex)
        {
            // If the window was closed while the check ran, no message is shown.
            if (!_gone)
            {
                Say("Could not check for a newer version: " + Reason(ex), true, CloseButton());
            }
            return;
        }

        if (_gone)
        {
            return;
        }

        if (version == null) // the feed says this copy is the newest
        {
            Say("You have the latest version.", false, CloseButton());
            return;
        }

        _available = version;
        // ShowUpdate goes straight to the download, while ShowVersionInfo only offers an Update
        // button.
        if (_startUpdate)
        {
            await Update();
        }
        else
        {
            Offer();
        }
    }

    private void Offer()
    {
        Say($"Version {_available} is available.", true, CloseButton(), UpdateButton());
    }

    private async Task Update()
    {
        if (_available == null || _gone)
        {
            return;
        }

        // mayQuit lets the caller refuse to close the program; a false answer puts the offer back
        // instead of downloading.
        if (_mayQuit != null && !await _mayQuit())
        {
            if (!_gone)
            {
                Offer();
            }
            return;
        }

        _download = new CancellationTokenSource();
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost");
        // Cancel only trips the token, and the OperationCanceledException handler below then shows
        // the offer again.
        cancel.Click += (_, _) => _download?.Cancel();

        Say($"Downloading version {_available}… 0%", false, cancel);
        // QuitNote is added after one space only when it is not empty.
        Note($"{AppUpdates.AppName} will close, update and open again when the download finishes."
             + (QuitNote.Length > 0 ? " " + QuitNote : ""));
        _progress.Value = 0;
        _progress.IsVisible = true;

        try
        {
            await AppUpdates.DownloadAsync(
                p => Dispatcher.UIThread.Post(() => ShowProgress(p)),
                _download.Token);
        }
        catch (OperationCanceledException)
        {
            if (!_gone)
            {
                Offer();
            }
            return;
        }
        catch (Exception ex)
        {
            if (!_gone)
            {
                Say("The download did not finish: " + Reason(ex), true, CloseButton());
            }
            return;
        }

        try
        {
            // The install is arranged here and runs after the program exits, which is why QuitApp
            // follows once it succeeds.
            AppUpdates.InstallAfterExit();
        }
        catch (Exception ex)
        {
            Say("The new version could not be installed: " + Reason(ex), true, CloseButton());
            return;
        }

        ShowProgress(100);
        // Called with no buttons, so the user has nothing to press while QuitApp closes the
        // program.
        Say($"Installing version {_available}. {AppUpdates.AppName} will close and open again in a moment.", false);
        QuitApp();
    }

    private void ShowProgress(int percent)
    {
        if (_gone || _available == null || !_progress.IsVisible)
        {
            return;
        }
        _progress.Value = percent;
        // A report of 100 only fills the bar, and the status line keeps its last percentage; for
        // example, 42 shows "Downloading version X… 42%".
        if (percent < 100)
        {
            _status.Text = $"Downloading version {_available}… {percent}%";
        }
    }

    /// <summary>
    /// Every step starts by calling Say, which hides the note and progress bar and replaces all
    /// buttons, so Note and the progress bar must be set after it.
    /// </summary>
    private void Say(string status, bool link, params Button[] buttons)
    {
        _status.Text = status;
        _linkRow.IsVisible = link;
        _note.IsVisible = false;
        _progress.IsVisible = false;
        _buttons.Children.Clear();
        foreach (var button in buttons)
        {
            _buttons.Children.Add(button);
        }
    }

    private void Note(string text)
    {
        _note.Text = text;
        _note.IsVisible = true;
    }

    private Button CloseButton()
    {
        var close = new Button { Content = "Close" };
        close.Classes.Add("ghost");
        close.Click += (_, _) =>
        {
            // The flag is set before Close so that pending async steps see the window is gone; any
            // running download is cancelled too.
            _gone = true;
            _download?.Cancel();
            Close();
        };
        return close;
    }

    private Button StoreButton()
    {
        var store = new Button { Content = OpenStoreLabel };
        store.Classes.Add("accent");
        store.Click += (_, _) => UrlLauncher.Open(this, MicrosoftStore.AppPage);
        return store;
    }

    private Button UpdateButton()
    {
        var update = new Button { Content = "Update to " + _available };
        update.Classes.Add("accent");
        // The returned task is discarded, so nothing awaits this update.
        update.Click += (_, _) => _ = Update();
        return update;
    }

    /// <summary>The plain reason a download or a check failed, not the .NET exception.</summary>
    internal static string Reason(Exception ex)
    {
        // Walks the exception and its inner exceptions and returns the first match, so a 404
        // wrapped inside another exception still gives the "no download" text.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // The 404 test must come before the general HttpRequestException test, or it would
            // never be reached.
            if (e is HttpRequestException { StatusCode: HttpStatusCode.NotFound })
            {
                return "the website has no download of this app yet.";
            }
            if (e is HttpRequestException)
            {
                return "the website could not be reached. Check this computer's internet connection and try again.";
            }
            // HttpClient reports a timeout as a TaskCanceledException, so that is treated as "did
            // not answer in time".
            if (e is TimeoutException or TaskCanceledException)
            {
                return "the website did not answer in time. Try again in a minute.";
            }
        }
        // When nothing in the chain matches, the outer exception's own message is used.
        return ex.Message;
    }

    /// <summary>
    /// Closes the program. Tests put their own in, because closing the test
    /// process itself would cut the run short.
    /// </summary>
    public static Action QuitApp { get; set; } = ShutDown;

    /// <summary>Said with an update, about what closing the program interrupts. Empty leaves it out.</summary>
    public static string QuitNote { get; set; } = "";

    private static void ShutDown()
    {
        // Shutdown happens only under the classic desktop lifetime; under any other lifetime this
        // does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }
}
