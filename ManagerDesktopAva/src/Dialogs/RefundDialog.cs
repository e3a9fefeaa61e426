/*
 * Asks for a refund amount capped by the order's refundable cents, shown and typed in the current
 * menu currency. The box starts at the full refundable amount. On Refund, the text is parsed to
 * cents and checked. A valid amount lands in Amount and the dialog closes with true. Otherwise the
 * reason appears in red and the dialog stays open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Dialogs;

// Asks how much of a paid order to refund. The caller sends the refund; this only takes the amount.
public class RefundDialog : DialogBase {
    /// <summary>
    /// Kept so OnRefund can check the typed amount against refundable.
    /// </summary>
    private readonly Order _order;
    private readonly TextBox _amount = new() { Name = "TxtAmount" };
    /// <summary>
    /// Hidden until the first refused amount, after which it keeps showing the latest reason.
    /// </summary>
    private readonly TextBlock _err = new() {
        Name = "TxtError",
        IsVisible = false,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.IndianRed,
        Margin = new Thickness(0, 0, 0, 12),
    };

    /// <summary>Cents to refund; stays null unless Refund is pressed with a valid amount.</summary>
    public long? Amount { get; private set; }

    public RefundDialog(Order order) {
        _order = order;

        Title = "Refund";
        Width = 380;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock {
            Text = Title,
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 4),
        });
        // For example, refundable 1250 in usd with refund_method "card" reads "Up to $12.50 can be
        // refunded, back to card."; with no method, the sentence simply ends after "refunded".
        panel.Children.Add(new TextBlock {
            Text = $"Up to {CurrencyUtil.FormatCents(order.refundable)} can be refunded"
                + (string.IsNullOrEmpty(order.refund_method) ? "." : $", back to {order.refund_method}."),
            FontSize = 13,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        });

        // The currency code is shown upper case, e.g. "Amount (USD)".
        panel.Children.Add(Label($"Amount ({CurrencyUtil.Current.ToUpperInvariant()})"));
        // The full refundable amount is offered, typed the way the manager would type it.
        _amount.Text = CurrencyUtil.TypedText((uint)order.refundable, CurrencyUtil.Current);
        _amount.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(_amount);
        panel.Children.Add(_err);

        var buttons = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost");
        // Cancel closes with false and leaves Amount null.
        cancel.Click += (_, _) => Close(false);
        var ok = new Button { Name = "BtnRefund", Content = "Refund" };
        ok.Classes.Add("danger");
        ok.Click += OnRefund;
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);

        Content = panel;
    }

    /// <summary>
    /// The checks run in order: unparseable text, then zero, then over the cap. For example, in usd
    /// with refundable 1250, "15" becomes 1500 and gets "At most $12.50…", "0" gets "greater than
    /// 0", and "12.345" fails parsing and gets TypedProblem's hint. A minus sign never parses, so
    /// only zero reaches the second check.
    /// </summary>
    private void OnRefund(object? sender, RoutedEventArgs e) {
        // Money is typed in the active currency; the wire still wants cents.
        var cents = CurrencyUtil.ParseTyped(_amount.Text, CurrencyUtil.Current);
        string? problem = cents == null ? CurrencyUtil.TypedProblem(_amount.Text, CurrencyUtil.Current)
            : cents <= 0 ? "The amount must be greater than 0."
            : cents > _order.refundable ? $"At most {CurrencyUtil.FormatCents(_order.refundable)} can be refunded."
            : null;
        if (problem != null) {
            _err.Text = problem;
            _err.IsVisible = true;
            return;
        }
        // Amount is set only here, right before closing, so any other close leaves it null.
        Amount = cents;
        Close(true);
    }
}
