/*
 * Drives the sign-in screen for both manager and cashier accounts. The role radio buttons decide
 * which input panel is shown, and DoLogin reads from that panel. DoLogin calls ApiService and
 * accepts the result only if it has a token and a manager or cashier role; it then stores the
 * token and user and raises Succeeded. A LoginConflictException puts the view into conflict mode,
 * where confirming (or pressing Enter) calls DoLogin again with force set.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava;

/// <summary>
/// The login screen. Raises Succeeded once the user is signed in. If the server reports
/// that the account is already signed in, it lists those sessions and offers to sign in anyway.
/// </summary>
public partial class LoginView : UserControl
{
    /// <summary>
    /// Not null only while the conflict box is shown. OnKeyDown checks it so that Enter at that
    /// point retries with force.
    /// </summary>
    private LoginConflict? _conflict;

    public event Action? Succeeded;

    public LoginView()
    {
        // This call assigns the named controls, so it has to run before any line below uses them.
        InitializeComponent(true);
        TxtBrand.Text = ApiService.WebsiteName;
        TxtVersion.Text = "v" + AppVersion.Current;

        if (App.StartupError is { } startupError)
            ShowError("Local setup problem: " + startupError);
    }

    private void OnRoleChanged(object? sender, RoutedEventArgs e)
    {
        var cashier = RadioCashier.IsChecked == true;
        // If either panel is not assigned yet, the handler returns without changing anything.
        if (ManagerFields == null || CashierFields == null) return;
        ManagerFields.IsVisible = !cashier;
        CashierFields.IsVisible = cashier;
        TxtSubtitle.Text = cashier ? "Cashier" : "Manager Dashboard";
        TxtError.IsVisible = false;
        // Switching roles drops any pending conflict, because it belongs to the other set of
        // credentials.
        HideConflict();
    }

    private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Not while a sign-in is out: DoLogin disables the button until it ends.
        if (e.Key == Avalonia.Input.Key.Enter && BtnLogin.IsEnabled)
            _ = DoLogin(_conflict != null);
    }

    private void OnLogin(object? sender, RoutedEventArgs e) => _ = DoLogin(false);
    private void OnConflictConfirm(object? sender, RoutedEventArgs e) => _ = DoLogin(true);
    private void OnConflictCancel(object? sender, RoutedEventArgs e) => HideConflict();

    /// <summary>
    /// When force is true, the server is asked to sign in even though the account already has
    /// sessions. Both buttons stay disabled until the finally block runs, whatever the outcome.
    /// </summary>
    private async Task DoLogin(bool force)
    {
        TxtError.IsVisible = false;
        BtnLogin.IsEnabled = false;
        BtnConflictConfirm.IsEnabled = false;

        try
        {
            if (RadioCashier.IsChecked == true)
            {
                var restaurant = (TxtRestaurant.Text ?? "").Trim();
                var username = (TxtUsername.Text ?? "").Trim();
                // The password is passed exactly as typed. Only the name fields are trimmed.
                var cashierPassword = TxtPassword.Text ?? "";
                var cUser = await ApiService.LoginCashier(restaurant, username, cashierPassword, force);
                if (cUser == null || string.IsNullOrEmpty(cUser.token))
                {
                    ShowError("Invalid credentials.");
                    return;
                }
                // A valid token for any other role is turned away, and nothing is stored.
                if (cUser.role != "manager" && cUser.role != "cashier")
                {
                    ShowError($"This app is for a manager or a cashier. The {cUser.role} account signs in somewhere else.");
                    return;
                }
                HideConflict();
                // The token and the current user are stored before Succeeded is raised, so
                // handlers can make authenticated calls straight away.
                ApiService.Token = cUser.token;
                AuthService.CurrentUser = cUser;
                Succeeded?.Invoke();
                return;
            }

            var email = (TxtEmail.Text ?? "").Trim();
            var password = TxtPassword.Text ?? "";
            var user = await ApiService.Login(email, password, force);
            if (user == null || string.IsNullOrEmpty(user.token))
            {
                ShowError("Invalid credentials.");
                return;
            }
            if (user.role != "manager" && user.role != "cashier")
            {
                ShowError($"This app is for a manager or a cashier. The {user.role} account signs in somewhere else.");
                return;
            }

            HideConflict();
            ApiService.Token = user.token;
            AuthService.CurrentUser = user;
            Succeeded?.Invoke();
        }
        catch (ApiService.LoginConflictException conflict)
        {
            // This is the only path into conflict mode. Other failures just show their message.
            ShowConflict(conflict.Conflict);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            BtnLogin.IsEnabled = true;
            BtnConflictConfirm.IsEnabled = true;
        }
    }

    private void ShowConflict(LoginConflict c)
    {
        _conflict = c;
        TxtConflict.Text = c.error;
        ConflictList.ItemsSource = c.existing;
        ConflictBox.IsVisible = true;
        // With the login button hidden, the only actions left are confirm, cancel, Enter or a role
        // change.
        BtnLogin.IsVisible = false;
    }

    private void HideConflict()
    {
        _conflict = null;
        ConflictBox.IsVisible = false;
        BtnLogin.IsVisible = true;
    }

    private void ShowError(string msg)
    {
        // The message stays visible until the next DoLogin or role change hides it.
        TxtError.Text = msg;
        TxtError.IsVisible = true;
    }

    /// <summary>Shows a notice in the message line.</summary>
    public void ShowNotice(string msg) => ShowError(msg);
}
