using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Pages;

/// <summary>
/// Mark one menu item sold out, or put it back in stock.
///
/// The outcome sits on top, then what that outcome means for the customer,
/// then the time limit as dish-style options.
/// </summary>
public class SoldOutDialog : Dialogs.DialogBase
{
    // Green marks a dish that is in stock; a sold-out dish shows in red.
    static readonly IBrush InStockBrush = new SolidColorBrush(Color.Parse("#22C55E"));

    private readonly MenuItemVM _item;
    private readonly TextBlock _err;
    private readonly List<Button> _choices = new();
    private bool _saving;

    /// <summary>Set when the API answered, so the caller can roll the row back.</summary>
    public SoldOutChange Saved { get; private set; }

    public SoldOutDialog(MenuItemVM item)
    {
        _item = item;
        Title = "Sold out";
        // Taller when the dish is sold out, to fit the back-in-stock choice.
        Width = 360;
        Height = item.IsSoldOut ? 400 : 350;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };

        panel.Children.Add(new TextBlock
        {
            Text = item.name,
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        panel.Children.Add(new TextBlock
        {
            Name = "TxtSoldOutNow",
            Text = item.SoldOutDisplay,
            FontSize = 12,
            Foreground = item.IsSoldOut ? Brushes.IndianRed : InStockBrush,
            Margin = new Thickness(0, 0, 0, 6)
        });
        // What sold out means for the customer, before the picker.
        panel.Children.Add(new TextBlock
        {
            Text = "Customers see a sold-out dish greyed out and cannot order it.",
            FontSize = 12,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        });
        AddChoice(panel, "BtnFor4Hours", "For 4 hours", "4h", "ghost");
        AddChoice(panel, "BtnRestOfToday", "Rest of today", "today", "ghost");
        AddChoice(panel, "BtnIndefinitely", "Until I turn it back on", "indefinitely", "ghost");
        // Back in stock is only offered once the dish is sold out.
        if (item.IsSoldOut)
            AddChoice(panel, "BtnBackInStock", "Back In Stock", "off", "accent");

        _err = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 8),
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.IndianRed
        };
        panel.Children.Add(_err);

        var cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right };
        cancel.Classes.Add("ghost");
        // Not while a save is out: the change it makes is the caller's to show.
        cancel.Click += (_, _) => { if (!_saving) Close(false); };
        panel.Children.Add(cancel);

        Content = panel;
    }

    /// <summary>
    /// length goes to the service as is: "4h", "today", "indefinitely" or "off". style is a class
    /// name such as "ghost" or "accent".
    /// </summary>
    private void AddChoice(StackPanel panel, string name, string label, string length, string style)
    {
        var b = new Button
        {
            Name = name,
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        b.Classes.Add(style);
        b.Click += async (_, _) => await Choose(length);
        _choices.Add(b);
        panel.Children.Add(b);
    }

    private async Task Choose(string length)
    {
        if (_saving) return;
        _saving = true;
        _err.IsVisible = false;
        // Every choice locks while the save is out, so a second tap cannot
        // fire another request, and the one in flight cannot be abandoned.
        foreach (var b in _choices) b.IsEnabled = false;
        try
        {
            // If the call throws, Saved is not assigned and the dialog stays open, so staff can
            // pick again.
            Saved = await ApiService.SetMenuItemSoldOut(_item.id, length);
            Close(true);
        }
        catch (System.Exception ex)
        {
            // The service's message is shown as it is, under the choices.
            _err.Text = ex.Message;
            _err.IsVisible = true;
        }
        finally
        {
            // Unlocks every choice after a failure so another one can be tried.
            _saving = false;
            foreach (var b in _choices) b.IsEnabled = true;
        }
    }
}

/// <summary>
/// Mark every dish sold out, or put every dish back in stock, in one request.
///
/// Sold out asks the same "for how long?" the per-dish dialog does and sends
/// the answer as a relative length. Back in stock takes no such question.
/// </summary>
public partial class SoldOutAllDialog : Dialogs.DialogBase
{
    private readonly bool _inStock;
    private readonly TextBlock _err;
    private readonly List<RadioButton> _lengths = new();
    // Everything that must lock while the request is out, so a second tap
    // cannot fire another one.
    private readonly List<Avalonia.Controls.Control> _pressable = new();
    private Button? _confirm;
    private bool _saving;

    /// <summary>The dishes that changed, once the API has answered.</summary>
    public List<SoldOutChange> Saved { get; private set; }

    public SoldOutAllDialog(IReadOnlyCollection<ManagerDesktop.Models.MenuItem> dishes, bool inStock)
    {
        _inStock = inStock;
        int already = dishes.Count(d => d.IsSoldOut);
        // Nothing to put back: one line and a close button.
        bool allDone = inStock && already == 0;

        Title = inStock ? "All In Stock" : "All Sold Out";
        Width = 400;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = inStock ? "Put every dish back In Stock?" : "Mark every dish sold out?",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // allDone can only hold when putting back. Marking all sold out always asks, even when
        // every dish is already sold out.
        if (allDone)
        {
            panel.Children.Add(Words("TxtAllCount", "Every dish is already In Stock.",
                muted: true, below: 20));
        }
        else
        {
            var count = Words("TxtAllCount",
                inStock ? $"Sold out now: {already}" : $"In Stock now: {dishes.Count - already}",
                muted: false, below: 6);
            count.FontWeight = FontWeight.SemiBold;
            panel.Children.Add(count);
            panel.Children.Add(Words(null,
                inStock
                    ? "Every one goes back on sale, and customers can order it again."
                    : "Customers see every dish greyed out and cannot order it.",
                muted: true, below: inStock ? 20 : 14));
        }

        // The length picker shows only when selling out, because putting back always sends "off".
        if (!inStock)
        {
            panel.Children.Add(Dialogs.DialogBase.Label("For how long?"));
            AddLength(panel, "RbFor4Hours", "For 4 hours", "4h", chosen: false);
            // "Rest of today" starts checked, matching the fallback in Confirm.
            AddLength(panel, "RbRestOfToday", "Rest of today", "today", chosen: true);
            AddLength(panel, "RbIndefinitely", "Until I turn it back on", "indefinitely", chosen: false);
            var note = Words(null, "Dishes already sold out get this time too.",
                muted: true, below: 16);
            // Words sets only a bottom margin. This adds 6 above to space the note from the last
            // radio button.
            note.Margin = new Thickness(0, 6, 0, 16);
            panel.Children.Add(note);
        }

        _err = new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 10),
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.IndianRed
        };
        panel.Children.Add(_err);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        if (allDone)
        {
            var close = new Button { Name = "BtnAllClose", Content = "Close" };
            close.Classes.Add("ghost");
            close.Click += (_, _) => Close(false);
            row.Children.Add(close);
        }
        else
        {
            var cancel = new Button { Name = "BtnAllCancel", Content = "Cancel" };
            cancel.Classes.Add("ghost");
            // Cancel does nothing while a save is out, so the dialog cannot close before Saved is
            // set.
            cancel.Click += (_, _) => { if (!_saving) Close(false); };

            _confirm = new Button
            {
                Name = "BtnAllConfirm",
                Content = inStock ? "Yes, all In Stock" : "Yes, all sold out"
            };
            _confirm.Classes.Add("accent");
            _confirm.Click += async (_, _) => await Confirm();

            row.Children.Add(cancel);
            row.Children.Add(_confirm);
            // Only Cancel and Confirm lock here; the radio buttons join _pressable in AddLength.
            // The all-done Close button never locks, since no request can start there.
            _pressable.Add(cancel);
            _pressable.Add(_confirm);
        }
        panel.Children.Add(row);

        Content = panel;
    }

    /// <summary>
    /// name may be null for text that needs no name. The margin is set only below.
    /// </summary>
    static TextBlock Words(string name, string text, bool muted, double below)
    {
        var words = new TextBlock
        {
            Name = name,
            Text = text,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, below)
        };
        if (muted)
            words.Foreground = Brushes.Gray;
        return words;
    }

    private void AddLength(StackPanel panel, string name, string label, string length, bool chosen)
    {
        var r = new RadioButton
        {
            Name = name,
            Content = label,
            Tag = length,
            GroupName = "SoldOutAllLength",
            IsChecked = chosen
        };
        _lengths.Add(r);
        _pressable.Add(r);
        panel.Children.Add(r);
    }

    async Task Confirm()
    {
        // _confirm is only created when there is something to change, so in the all-done case this
        // returns before anything locks.
        if (_saving || _confirm == null) return;
        _saving = true;
        _err.IsVisible = false;
        // Keep the label to restore it afterwards.
        var was = _confirm.Content;
        _confirm.Content = "Saving…";
        foreach (var c in _pressable) c.IsEnabled = false;
        try
        {
            // Sold out answers "for how long?". Back in stock sends "off".
            string length = _inStock
                ? "off"
                : (_lengths.FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "today");
            Saved = await ApiService.SetAllMenuItemsSoldOut(length);
            Close(true);
        }
        catch (System.Exception ex)
        {
            _err.Text = ex.Message;
            _err.IsVisible = true;
        }
        finally
        {
            _saving = false;
            // Puts back the label kept before "Saving…", so a failed save shows the original
            // wording again.
            _confirm.Content = was;
            foreach (var c in _pressable) c.IsEnabled = true;
        }
    }
}
