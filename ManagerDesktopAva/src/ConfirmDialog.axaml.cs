using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using ManagerDesktop.Ava.Dialogs;

namespace ManagerDesktop.Ava;

/// <summary>In-app yes/no confirmation.</summary>
public partial class ConfirmDialog : DialogBase
{
    /// <summary>
    /// Set true only by the Yes button; closing any other way leaves it false.
    /// </summary>
    public bool Confirmed { get; private set; }

    public ConfirmDialog(string title, string message,
        string confirmLabel = "Yes, confirm", string cancelLabel = "No, keep it",
        bool isDanger = true)
    {
        InitializeComponent();
        TxtTitle.Text   = title;
        TxtMessage.Text = message;
        BtnYes.Content  = confirmLabel;
        BtnNo.Content   = cancelLabel;
        if (isDanger)
        {
            TxtIcon.Text       = "⚠";
            TxtIcon.Foreground = Res("DangerBrush");
            TxtTitle.Foreground = Res("DangerBrush");
        }
        else
        {
            TxtIcon.Text       = "?";
            TxtIcon.Foreground = Res("AccentBrush");
            TxtTitle.Foreground = Res("TextBrush");
            // The neutral look swaps the danger style for the accent one, so the two classes never
            // sit on the button together.
            BtnYes.Classes.Remove("danger");
            BtnYes.Classes.Add("accent");
            BtnYes.Padding = new Avalonia.Thickness(16, 9);
        }
    }

    /// <summary>
    /// Null when the key is missing or the resource is not a brush. Called from the constructor,
    /// before the dialog has a parent, so the application's resources are asked as well.
    /// </summary>
    private IBrush? Res(string key)
    {
        if (this.TryFindResource(key, out var o)) return o as IBrush;
        return Avalonia.Application.Current?.FindResource(key) as IBrush;
    }

    private void OnYes(object? sender, RoutedEventArgs e) { Confirmed = true;  Close(true);  }
    private void OnNo(object? sender, RoutedEventArgs e)  { Confirmed = false; Close(false); }
}
