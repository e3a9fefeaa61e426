/*
 * A fixed-width modal dialog for creating or editing a table or counter, sending its name,
 * capacity and kind through ApiService. The constructor builds the controls in code, selects the
 * initial kind, fills the fields when editing, and then calls Refresh. Refresh retitles the dialog
 * and hides capacity for counters, and it runs again whenever the kind combo changes. Save posts
 * the body and closes with true on success, or shows the exception message on failure. Cancel
 * closes with false.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Pages;

public class TableDialog : DialogBase
{
    /// <summary>
    /// A null value means create mode, and it decides both the titles in Refresh and whether Save
    /// creates or updates.
    /// </summary>
    readonly Table? _editing;
    readonly TextBox _name = new(), _cap = new();
    readonly ComboBox _kind    = new();
    readonly StackPanel _capacityRow = new();
    readonly TextBlock _heading   = new();
    readonly TextBlock _nameLabel = new();
    readonly TextBlock _err       = new();
    readonly Button _save = new() { Content = "Save" };
    /// <summary>
    /// Blocks a second click while a request is pending, and is reset in finally so the user can
    /// retry after an error.
    /// </summary>
    bool _saving;

    public TableDialog(Table? editing, string kind = "table")
    {
        _editing = editing;
        Width = 380; CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };

        _heading.FontSize = 16; _heading.FontWeight = FontWeight.Bold;
        _heading.Margin = new Thickness(0, 0, 0, 20);
        panel.Children.Add(_heading);

        Lbl(panel, "Type");
        _kind.Items.Add(new ComboBoxItem { Content = "Table", Tag = "table" });
        _kind.Items.Add(new ComboBoxItem { Content = "Counter — MenuBaton Station only", Tag = "counter" });
        _kind.HorizontalAlignment = HorizontalAlignment.Stretch;
        _kind.Margin = new Thickness(0, 0, 0, 12);
        _kind.SelectionChanged += (_, _) => Refresh();
        panel.Children.Add(_kind);

        _nameLabel.FontSize = 11; _nameLabel.FontWeight = FontWeight.SemiBold;
        _nameLabel.Margin = new Thickness(0, 0, 0, 4);
        _nameLabel.Foreground = Brushes.Gray;
        panel.Children.Add(_nameLabel);
        _name.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(_name);

        Lbl(_capacityRow, "Capacity");
        _cap.Margin = new Thickness(0, 0, 0, 12);
        _capacityRow.Children.Add(_cap);
        panel.Children.Add(_capacityRow);

        _err.Foreground = Brushes.IndianRed; _err.TextWrapping = TextWrapping.Wrap;
        _err.IsVisible = false; _err.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(_err);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost"); cancel.Click += (_, _) => Close(false);
        _save.Classes.Add("accent"); _save.Click += Save;
        btns.Children.Add(cancel); btns.Children.Add(_save);
        panel.Children.Add(btns);

        Content = panel;

        // Pick the kind first so Refresh() shows/hides capacity correctly.
        var initKind = editing?.kind ?? kind;
        // The index follows the item order above: 0 is Table and 1 is Counter, so any kind other
        // than "counter" opens as Table.
        _kind.SelectedIndex = initKind == "counter" ? 1 : 0;

        if (editing != null)
        {
            _name.Text = editing.name;
            _cap.Text  = editing.capacity.ToString();
        }
        Refresh();
    }

    /// <summary>
    /// False when nothing is selected, because the null-conditional yields null rather than
    /// "counter".
    /// </summary>
    bool IsCounter => (_kind.SelectedItem as ComboBoxItem)?.Tag as string == "counter";

    void Refresh()
    {
        bool counter = IsCounter;
        Title = _editing == null
            ? (counter ? "New Counter" : "New Table")
            : (counter ? "Edit Counter" : "Edit Table");
        _heading.Text   = Title;
        _nameLabel.Text = counter ? "Counter Name *" : "Table Name *";
        _capacityRow.IsVisible = !counter;   // counters don't seat anyone
    }

    async void Save(object? s, RoutedEventArgs e)
    {
        if (_saving) return;
        _saving = true; _save.IsEnabled = false;
        // The name is trimmed, and null becomes "". Capacity falls back to 4 when the text is
        // empty or non-numeric, so "abc" sends 4. It is still sent for counters, even though that
        // row is hidden.
        var body = new { name = (_name.Text ?? "").Trim(), capacity = int.TryParse(_cap.Text, out int cap) ? cap : 4,
                         kind = IsCounter ? "counter" : "table" };
        try
        {
            if (_editing != null) await ApiService.UpdateTable(_editing.id, body);
            else                  await ApiService.CreateTable(body);
            // Runs only when the awaited call did not throw, so the caller sees true only after a
            // successful save.
            Close(true);
        }
        catch (Exception ex) { _err.Text = ex.Message; _err.IsVisible = true; }
        finally { _saving = false; _save.IsEnabled = true; }
    }

    /// <summary>
    /// Produces the same gray semibold label style as _nameLabel, for the static captions.
    /// </summary>
    static void Lbl(StackPanel p, string t)
    {
        p.Children.Add(new TextBlock { Text = t, FontSize = 11, FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 4), Foreground = Brushes.Gray });
    }
}
