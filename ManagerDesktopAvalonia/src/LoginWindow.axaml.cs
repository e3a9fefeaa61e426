/*
 * Shows the login form; when the form reports success, opens a new main window and closes this
 * one, passing notices straight to the form.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ManagerDesktop.Ava.Dialogs;

namespace ManagerDesktop.Ava;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        DialogHost.RegisterRoot(this);
        Form.Succeeded += () =>
        {
            new MainWindow().Show();
            Close();
        };
    }

    public void ShowNotice(string msg) => Form.ShowNotice(msg);
}
