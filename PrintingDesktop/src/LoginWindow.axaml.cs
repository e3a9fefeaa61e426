using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using ManagerDesktop;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace PrintingDesktop;

/// <summary>
/// Sign-in for the printing device, keyed by the restaurant's URL segment
/// and the printing account's password.
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// The restaurant is signed in on another setup. Held until the user
    /// either confirms the takeover or cancels.
    /// </summary>
    private LoginConflict? _conflict;

    public LoginWindow()
    {
        InitializeComponent();
        TxtVersion.Text = "v" + AppVersion.Current;

        if (PrintingApp.StartupError != null)
            ShowError("Local setup problem: " + PrintingApp.StartupError);

        // While a conflict is pending, Enter means "Sign in anyway", not a fresh plain sign-in, and
        // while a sign-in is out (DoLogin disables the buttons) it means nothing.
        // The task is discarded, but DoLogin catches its own exceptions.
        KeyDown += (_, e) => { if (e.Key == Key.Enter && BtnSignIn.IsEnabled) _ = DoLogin(force: _conflict != null); };
    }

    private async void OnSignIn(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await DoLogin(force: false);

    private async void OnConflictConfirm(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await DoLogin(force: true);

    private void OnConflictCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => HideConflict();

    private async Task DoLogin(bool force)
    {
        TxtError.IsVisible = false;
        // Both submit buttons stay disabled until the finally block, so a second click can't start
        // an overlapping sign-in.
        BtnSignIn.IsEnabled = false;
        BtnConflictConfirm.IsEnabled = false;

        try
        {
            var user = await ApiService.LoginPrinting(
                (TxtRestaurant.Text ?? "").Trim(),
                (TxtUsername.Text ?? "").Trim(),
                TxtPassword.Text ?? "",
                force);

            // A response with no token counts as bad credentials, even if it is not null.
            if (user == null || string.IsNullOrEmpty(user.token))
            {
                ShowError("Invalid credentials.");
                return;
            }

            // Any role other than "printing" is rejected before the token is stored, so a wrong
            // account never becomes the active session.
            if (user.role != "printing")
            {
                ShowWrongAccount(user.role);
                return;
            }

            HideConflict();
            ApiService.Token = user.token;
            AuthService.CurrentUser = user;

            // A restaurant_id of 0 starts no live updates.
            if (user.restaurant_id != 0)
                WsService.Start(user.restaurant_id);

            // The probe loop runs in the background, so the main window opens without waiting for
            // printer detection.
            PrinterProbe.Start();

            UnattendedPrinting.EnsureArmed();

            new MainWindow().Show();
            Close();
        }
        catch (ApiService.LoginConflictException ex)
        {
            ShowConflict(ex.Conflict);
        }
        catch (ApiService.WrongRoleException ex)
        {
            ShowWrongAccount(ex.Role);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            BtnSignIn.IsEnabled = true;
            BtnConflictConfirm.IsEnabled = true;
        }
    }

    private void ShowConflict(LoginConflict conflict)
    {
        _conflict = conflict;
        TxtConflict.Text = conflict.error;
        ConflictList.ItemsSource = conflict.existing;
        ConflictBox.IsVisible = true;
        // Hidden so that only Cancel or "Sign in anyway" can follow a conflict.
        BtnSignIn.IsVisible = false;
    }

    private void HideConflict()
    {
        _conflict = null;
        ConflictBox.IsVisible = false;
        BtnSignIn.IsVisible = true;
    }

    private void ShowError(string msg)
    {
        TxtError.Text = msg;
        TxtError.IsVisible = true;
    }

    private void ShowWrongAccount(string role)
    {
        ShowError(
            $"This is the {role} account. This app signs in as the restaurant's " +
            "printing account. Its password is the manager's, unless the manager " +
            "has given it its own on the Accounts page.");
    }

    /// <summary>Separate transient notice (e.g. session expired) without clobbering the input values.</summary>
    public void ShowNotice(string msg) => ShowError(msg);
}
