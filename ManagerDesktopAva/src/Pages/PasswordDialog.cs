/*
 * Shows a modal dialog that sets a new password for one staff member. Update runs Save, which
 * rejects a blank box and sends the member's id and the text to ApiService.UpdateStaffPassword. On
 * success the dialog closes with true, and Cancel closes it with false. When the call throws, the
 * exception message is shown in the error line and the dialog stays open.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Services;
using ManagerDesktop.Models;

namespace ManagerDesktop.Ava.Pages;

public class PasswordDialog : DialogBase
{
    /// <summary>
    /// Only the id is used after construction. The name and AccountDisplay fill the header text
    /// once.
    /// </summary>
    private readonly ManagerDesktop.Models.StaffMember _member;
    private readonly TextBox _password = new();
    private readonly TextBlock _err = new();

    public PasswordDialog(ManagerDesktop.Models.StaffMember member)
    {
        _member = member;
        Title = "Change Password";
        Width = 360; Height = 260; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var sp = new StackPanel { Margin = new Avalonia.Thickness(24) };

        sp.Children.Add(new TextBlock
        {
            Text = $"Change password for {member.name}",
            FontSize = 14, FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0,0,0,4),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        sp.Children.Add(new TextBlock
        {
            Text = member.AccountDisplay, FontSize = 11, Foreground = Brushes.Gray, Margin = new Avalonia.Thickness(0,0,0,16)
        });

        sp.Children.Add(new TextBlock
        {
            Text = "New Password *", FontSize = 11, FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.Gray, Margin = new Avalonia.Thickness(0,0,0,4)
        });
        _password.Margin = new Avalonia.Thickness(0,0,0,8);
        sp.Children.Add(_password);

        _err.Margin = new Avalonia.Thickness(0,0,0,8);
        // Stays hidden until Save has a message, so the form opens without an empty error row.
        _err.IsVisible = false;
        _err.Foreground = Brushes.IndianRed;
        sp.Children.Add(_err);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost");
        cancel.Click += (_, _) => Close(false);
        var ok = new Button { Content = "Update" };
        ok.Classes.Add("accent");
        ok.Click += Save;

        btns.Children.Add(cancel);
        btns.Children.Add(ok);
        sp.Children.Add(btns);
        Content = sp;
    }

    private async void Save(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Clears an earlier error so that a retry starts from a clean state.
        _err.IsVisible = false;
        // Whitespace-only input such as "   " counts as empty. Any other text goes to the service
        // untrimmed.
        if (string.IsNullOrWhiteSpace(_password.Text)) { _err.Text = "Password is required."; _err.IsVisible = true; return; }
        // Close(true) runs only if the awaited call finishes without throwing.
        try { await ApiService.UpdateStaffPassword(_member.id, _password.Text); Close(true); }
        catch (Exception ex) { _err.Text = ex.Message; _err.IsVisible = true; }
    }
}
