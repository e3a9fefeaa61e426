/*
 * Collects a name, username and password, then creates an account through one of three ApiService
 * calls chosen by the role string. The constructor builds the form with AddField and Lbl. Save
 * validates the input, posts the trimmed name and username with the raw password, and closes with
 * true on success. A _saving flag and the disabled Create button stop a second click from sending
 * a duplicate request while one is still awaited.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Services;
using ManagerDesktop.Models;

namespace ManagerDesktop.Ava.Pages;

public class StaffFormDialog : DialogBase
{
    /// <summary>
    /// Picks both the title and the endpoint. Only exact "chef" and "cashier" match, and any other
    /// value, including other casing, takes the generic staff path.
    /// </summary>
    private readonly string _role;
    private readonly TextBox _name     = new();
    private readonly TextBox _username = new();
    private readonly TextBox _password = new();
    private readonly TextBlock _err    = new();
    private readonly Button _save      = new() { Content = "Create" };
    /// <summary>
    /// True only while a create request is in flight. It is reset in Save's finally block.
    /// </summary>
    private bool _saving;

    public StaffFormDialog(string role)
    {
        _role = role;
        // For example, "cashier" gives "Add Cashier" and "manager" gives "Add Staff".
        var roleName = role switch { "chef" => "Chef", "cashier" => "Cashier", _ => "Staff" };
        Title = $"Add {roleName}";
        Width = 380; Height = 400; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var sp = new StackPanel { Margin = new Avalonia.Thickness(24) };

        sp.Children.Add(new TextBlock
        {
            Text = Title, FontSize = 16, FontWeight = FontWeight.Bold,
            Margin = new Avalonia.Thickness(0,0,0,20)
        });

        AddField(sp, "Full Name *", _name);
        AddField(sp, "Username *",  _username);
        AddField(sp, "Password *",  _password);

        _err.Margin = new Avalonia.Thickness(0,0,0,8);
        _err.IsVisible = false;
        _err.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        _err.Foreground = Brushes.IndianRed;
        sp.Children.Add(_err);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost");
        cancel.Click += (_, _) => Close(false);

        _save.Classes.Add("accent");
        _save.Click += Save;

        btns.Children.Add(cancel);
        btns.Children.Add(_save);
        sp.Children.Add(btns);
        Content = sp;
    }

    private async void Save(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Ignores clicks that arrive while an earlier request is still awaited.
        if (_saving) return;
        _err.IsVisible = false;

        // Checks run in the order name, password, username, and stop at the first blank one, so
        // only one message shows.
        if (string.IsNullOrWhiteSpace(_name.Text)) { Fail("Name is required."); return; }
        if (string.IsNullOrWhiteSpace(_password.Text)) { Fail("Password is required."); return; }
        if (string.IsNullOrWhiteSpace(_username.Text)) { Fail("Username is required."); return; }

        // Set before the await so that the guard covers the whole request.
        _saving = true; _save.IsEnabled = false;
        try
        {
            var body = new
            {
                name     = _name.Text.Trim(),
                username = _username.Text.Trim(),
                password = _password.Text,
            };

            if (_role == "chef")
                await ApiService.CreateChef(body);
            else if (_role == "cashier")
                await ApiService.CreateCashier(body);
            else
                await ApiService.CreateStaff(body);

            Close(true);
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
        finally
        {
            // Also runs after a failure, which lets the user correct the input and retry.
            _saving = false;
            _save.IsEnabled = true;
        }
    }

    private void Fail(string msg)
    {
        _err.Text      = msg;
        _err.IsVisible = true;
    }

    /// <summary>
    /// Caption style shared by every field label: small grey semibold text with a 4-unit gap below.
    /// </summary>
    private static TextBlock Lbl(string t) => new()
    {
        Text = t, FontSize = 11, FontWeight = FontWeight.SemiBold,
        Foreground = Brushes.Gray, Margin = new Avalonia.Thickness(0,0,0,4)
    };

    private static void AddField(StackPanel p, string label, TextBox tb)
    {
        p.Children.Add(Lbl(label));
        tb.Margin = new Avalonia.Thickness(0,0,0,12);
        p.Children.Add(tb);
    }
}
