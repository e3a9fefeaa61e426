/*
 * Handles the orders page's row buttons and the complete-all flow. The per-order print handlers
 * share _printBusy, keyed by order id, so a second click on the same order does nothing while its
 * request is still running. Each one catches the error, reloads the page, releases the id and
 * re-enables the button, and only then shows any error. Complete-all first asks the server for a
 * count, then asks the user to confirm, and only then completes using the count's as_of value.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Pages;

public partial class OrdersPage : UserControl
{
    // -----------------------------------------------------------------
    //  print-job and complete-all handlers
    // -----------------------------------------------------------------

    // the print-job buttons: a line that cancels the order's kitchen printing,
    // and a receipt line
    private async void OnPrintOrder(object? s, RoutedEventArgs e)
    {
        if (s is not Button { Tag: Order order } button)
            return;

        // Add returning false means a request for this order is already running, so the click is
        // ignored.
        if (!_printBusy.Add(order.order_id)) return;
        button.IsEnabled = false;
        string? error = null;

        try
        {
            await ApiService.DontPrintOrder(order.order_id);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // The reload finishes before the id is released and the button re-enabled, so the button
        // stays disabled until the screen is refreshed.
        await Load();
        _printBusy.Remove(order.order_id);
        button.IsEnabled = true;
        if (error is not null)
            await MessageDialog.Info(this, error, "Cancel Kitchen Print");
    }

    private async void OnReceiptOrder(object? s, RoutedEventArgs e)
    {
        if (s is Button { Tag: Order order })
            await ReceiptDialog.Show(this, order.order_id);
    }

    // -----------------------------------------------------------------
    //  Complete all: the count's as_of snapshot bounds what gets completed,
    //  pre-orders not yet due stay open
    // -----------------------------------------------------------------
    private async void ConfirmComplete()
    {
        BtnCompleteAll.IsEnabled = false;
        TxtCompleteAll.Text = "";

        try
        {
            // A null count ends the flow with no message, and the finally block still re-enables
            // the button.
            var done = await ApiService.CountCompleteAll();

            if (done is null)
                return;

            // The pattern is false for null as well as for zero, so in both cases no pre-order
            // note is added.
            var later = done.later is > 0
                ? $"\n\nPre-orders not yet due stay open: {done.later}"
                : "";

            if (done.count is 0)
            {
                await MessageDialog.Info(this, $"No orders to complete.{later}", "Complete all orders");
                return;
            }

            var dialog = new ConfirmDialog(
                "Complete all orders?",
                $"Orders to complete: {done.count}\nEvery dish not yet served will count as served,"
                + $" and these orders leave the kitchen and staff screens."
                + later,
                "Yes, complete all",
                "No");
            await dialog.ShowDialog(this);

            if (!dialog.Confirmed)
                return;

            // A null status is shown as zero completed.
            var completeStatus = await ApiService.CompleteAllOrders(done.as_of);
            TxtCompleteAll.Text = $"Orders completed: {completeStatus?.completed ?? 0}";
            // the completed orders leave the feed, reload so the screen matches
            await Load();
        }
        catch (Exception ex)
        {
            await MessageDialog.Info(this, ex.Message, "Complete all orders");
        }
        finally
        {
            BtnCompleteAll.IsEnabled = true;
        }
    }

    /// <summary>
    /// This is the shared form of OnPrintOrder: send receives the order id, and title is used as
    /// the caption of the error dialog.
    /// </summary>
    private async Task OnSendPrintJob(
        object? s, Func<string, Task> send, string title)
    {
        if (s is not Button { Tag: Order order } button)
            return;

        if (!_printBusy.Add(order.order_id)) return;
        button.IsEnabled = false;
        string? error = null;

        try
        {
            await send(order.order_id);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        await Load();
        _printBusy.Remove(order.order_id);
        button.IsEnabled = true;
        if (error is not null)
            await MessageDialog.Info(this, error, title);
    }
}
