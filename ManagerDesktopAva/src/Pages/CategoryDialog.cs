/*
 * Builds a fixed-size form with name and sort-order fields, prefilled from the category when one
 * is being edited. OK stores the entered values in Change and closes with true. Cancel closes with
 * false and leaves Change null, so callers read Change only after a true result.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Ava.Dialogs;

namespace ManagerDesktop.Ava.Pages;

/// <summary>New/Edit category — name + sort order.</summary>
public class CategoryDialog : DialogBase
{
    /// <summary>
    /// Stays null unless OK was pressed.
    /// </summary>
    public CategoryChange? Change { get; private set; }
    private readonly TextBox _name = new(), _sort = new();

    public CategoryDialog(CategoryVM? editing)
    {
        Title  = editing == null ? "New Category" : "Edit Category";
        Width  = 360; Height = 280; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var p = new StackPanel { Margin = new(24) };
        p.Children.Add(new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeight.Bold, Margin = new(0,0,0,20) });
        Lbl(p, "Name *"); _name.Margin = new(0,0,0,12); p.Children.Add(_name);
        Lbl(p, "Sort Order"); _sort.Margin = new(0,0,0,16); p.Children.Add(_sort);
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        var cancel = new Button { Content = "Cancel" }; cancel.Classes.Add("ghost"); cancel.Click += (_,_) => Close(false);
        var ok = new Button { Content = "OK" }; ok.Classes.Add("accent"); ok.Click += Ok;
        btns.Children.Add(cancel); btns.Children.Add(ok); p.Children.Add(btns);
        Content = p;
        // A null editing value leaves both boxes empty.
        if (editing != null) { _name.Text = editing.name; _sort.Text = editing.sort_order.ToString(); }
    }

    private void Ok(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A missing or blank name becomes an empty string. Sort text that is not a whole number,
        // such as "abc" or "", becomes 0, while "12" gives 12.
        Change = new CategoryChange((_name.Text ?? "").Trim(),
                                    int.TryParse(_sort.Text, out int so) ? so : 0);
        Close(true);
    }
    private static void Lbl(StackPanel p, string t) =>
        p.Children.Add(new TextBlock { Text = t, FontSize = 11, FontWeight = FontWeight.SemiBold,
                                       Foreground = Brushes.Gray, Margin = new(0,0,0,4) });
}
