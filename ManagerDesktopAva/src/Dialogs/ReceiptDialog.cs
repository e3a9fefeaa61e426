using System.Threading.Tasks;
using Avalonia;

namespace ManagerDesktop.Ava.Dialogs;

/// <summary>Shows the customer receipt of an order.</summary>
public static class ReceiptDialog
{
    /// <summary>
    /// The dialog's bool result is discarded, and the task completes on close.
    /// </summary>
    public static Task Show(Visual owner, string orderId) =>
        new ReceiptView(orderId).ShowDialog<bool>(owner);
}
