using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ManagerDesktop.Services;

namespace PrintingDesktop;

/// <summary>Asks before stopping the kitchen printing. Ending this process stops it,
/// so taking it is a choice the person is warned about, not an accident.</summary>
public partial class QuitConfirmWindow : Window
{
    bool _stop;
    /// <summary>
    /// Continuations run asynchronously so code awaiting Answer does not run inline inside the
    /// Closed handler.
    /// </summary>
    readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>True when they say to stop printing, false when they change their mind.</summary>
    public Task<bool> Answer => _answer.Task;

    // The visual previewer needs a parameterless constructor.
    public QuitConfirmWindow() : this(false) { }

    /// <param name="paired">True when this computer prints unattended: it will print
    /// again at its next restart, so that is worth saying.</param>
    public QuitConfirmWindow(bool paired)
    {
        InitializeComponent();
        TxtWarning.Text = $"{ApiService.WebsiteName} will stop printing kitchen tickets on this computer.";
        TxtPaired.IsVisible = paired;
        // Every way of closing ends here, including the title-bar button, which answers false
        // unless Stop was pressed.
        Closed += (_, _) => _answer.TrySetResult(_stop);
    }

    void OnKeepPrinting(object? s, RoutedEventArgs e) => Close();
    void OnStop(object? s, RoutedEventArgs e)
    {
        // Set before Close so the Closed handler reads true.
        _stop = true;
        Close();
    }
}
