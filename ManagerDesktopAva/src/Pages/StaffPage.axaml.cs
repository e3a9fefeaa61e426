/*
 * Shows staff accounts fetched through ApiService in a grid, with the account count beside it, and
 * handles the page's add, change-password, reveal-password and remove buttons. Each row button
 * carries its StaffMember in Tag, and handlers read the account from there. Adding, changing a
 * password or removing reloads the whole list from the API once the action succeeds. Errors are
 * shown in an info dialog rather than thrown.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Pages
{
    public partial class StaffPage : UserControl
    {
        private List<StaffMember> _staff = new();

        public StaffPage()
        {
            InitializeComponent();
            // The load is not awaited; its failures are reported inside Load, so the constructor
            // returns straight away.
            _ = Load();
        }

        private Visual? Owner => this;

        private async System.Threading.Tasks.Task Load()
        {
            try
            {
                var list = await ApiService.GetStaff();
                // A null result becomes an empty list, so the grid clears and the subtitle reads
                // "0 accounts".
                _staff = list ?? new();
                GridStaff.ItemsSource = _staff;
                TxtSub.Text = $"{_staff.Count} accounts";
            }
            catch (System.Exception ex) { await MessageDialog.Info(Owner!, ex.Message, "Error"); }
        }

        /// <summary>
        /// All three add handlers share AddRole and differ only in the role string given to the
        /// form dialog.
        /// </summary>
        private async void OnAddChef(object? s, RoutedEventArgs e) => await AddRole("chef");
        private async void OnAddStaff(object? s, RoutedEventArgs e) => await AddRole("staff");
        private async void OnAddCashier(object? s, RoutedEventArgs e) => await AddRole("cashier");

        private async System.Threading.Tasks.Task AddRole(string role)
        {
            if (Owner == null) return;
            var dlg = new StaffFormDialog(role);
            // The list reloads only when the dialog closes with true.
            bool ok = await dlg.ShowDialog<bool>(Owner);
            if (ok) await Load();
        }

        private async void OnChangePassword(object? s, RoutedEventArgs e)
        {
            if (s is Button b && b.Tag is StaffMember sm && Owner != null)
            {
                var dlg = new PasswordDialog(sm);
                bool ok = await dlg.ShowDialog<bool>(Owner);
                // A revealed password is dropped once the dialog closes.
                sm.ShownPassword = null;
                if (ok) await Load();
            }
        }

        private async void OnTogglePassword(object? s, RoutedEventArgs e)
        {
            if (s is not Button b || b.Tag is not StaffMember sm) return;

            // Already revealed: the click hides it again.
            if (sm.ShownPassword != null) { sm.ShownPassword = null; return; }

            try
            {
                var pw = await ApiService.GetStaffPassword(sm.id);
                // Example: kept is false and same_as_manager is true, so the flag is set and the
                // shown password is "", which is not null, so the next click hides it again.
                sm.ShownSameAsManager = pw != null && !pw.kept && pw.same_as_manager;
                sm.ShownPassword = pw != null && pw.kept ? pw.password : "";
            }
            catch (System.Exception ex)
            {
                await MessageDialog.Info(Owner!, ex.Message, "Error");
            }
        }

        private async void OnRemove(object? s, RoutedEventArgs e)
        {
            if (s is Button b && b.Tag is StaffMember sm)
            {
                // Nothing is deleted unless the user confirms, and the list reloads only after the
                // delete call returns.
                bool confirmed = await MessageDialog.Confirm(Owner!, $"Remove \"{sm.name}\"?", "Confirm");
                if (!confirmed) return;
                try
                {
                    await ApiService.DeleteStaff(sm.id);
                    await Load();
                }
                catch (System.Exception ex) { await MessageDialog.Info(Owner!, ex.Message, "Error"); }
            }
        }
    }
}
