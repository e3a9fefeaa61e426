/*
 * Shows one page of invoices at a time and offers a Pay Invoice button when the service reports an
 * unpaid balance. Load requests the current page and the service status together, then refreshes
 * the grid, the page label and the paging buttons. The Prev and Next handlers change _page and
 * call Load again. _shownPage records the last page that loaded, so a failed load can return to
 * it.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Pages;

public partial class InvoicePage : UserControl
{
    /// <summary>
    /// The page being requested, which differs from _shownPage while a load is running or after one
    /// fails.
    /// </summary>
    private int _page = 1;
    private int _shownPage = 1;
    private int _totalPages = 1;

    public InvoicePage()
    {
        InitializeComponent();
        // Not awaited, because Load catches its own exceptions and shows them in TxtError.
        _ = Load();
    }

    private async Task Load()
    {
        TxtLoading.IsVisible = true;
        TxtError.IsVisible = false;
        // Both paging buttons stay disabled until the request finishes, so _page cannot change
        // while it is in flight.
        BtnPrev.IsEnabled = BtnNext.IsEnabled = false;
        try
        {
            // fetch invoices + service status (to know if an unpaid invoice exists)
            var invTask = ApiService.GetInvoices(_page);
            var svcTask = ApiService.GetServiceFull();
            await Task.WhenAll(invTask, svcTask);

            var r = invTask.Result;
            InvoiceGrid.ItemsSource = r?.invoices;
            // With no response this counts as a single page, which keeps Next disabled.
            _totalPages = r?.total_pages ?? 1;
            TxtPage.Text = $"Page {_page} of {_totalPages}  ({r?.total ?? 0} total)";
            _shownPage = _page;
            BtnPrev.IsEnabled = _page > 1;
            BtnNext.IsEnabled = _page < _totalPages;

            // Pay Invoice button only when an unpaid invoice exists
            var svc = svcTask.Result;
            if (svc?.has_unpaid_invoice == true)
            {
                BtnPayInvoice.Content = $"Pay Invoice ({CurrencyUtil.FormatCents(svc.unpaid_due_cents, "usd")})";
                BtnPayInvoice.IsVisible = true;
            }
            else BtnPayInvoice.IsVisible = false;
        }
        catch (Exception ex)
        {
            TxtError.Text = ex.Message; TxtError.IsVisible = true;
            // Back to the page still shown, with paging open again, so the same step can be retried.
            _page = _shownPage;
            BtnPrev.IsEnabled = _page > 1;
            BtnNext.IsEnabled = _page < _totalPages;
        }
        finally { TxtLoading.IsVisible = false; }
    }

    private async void OnPayInvoice(object? s, RoutedEventArgs e)
    {
        BtnPayInvoice.IsEnabled = false; TxtError.IsVisible = false;
        try
        {
            var res = await ApiService.PayInvoices("/invoices");
            // A null or empty checkout URL is raised as an error so that it reaches the same
            // TxtError display.
            if (res?.checkout_url is null or "") throw new Exception("Failed to start payment.");
            UrlLauncher.Open(this, res.checkout_url);
        }
        catch (Exception ex) { TxtError.Text = ex.Message; TxtError.IsVisible = true; }
        finally { BtnPayInvoice.IsEnabled = true; }
    }

    /// <summary>
    /// These guards repeat the buttons' enabled state, so _page stays between 1 and _totalPages.
    /// </summary>
    private void OnPrev(object? s, RoutedEventArgs e) { if (_page > 1) { _page--; _ = Load(); } }
    private void OnNext(object? s, RoutedEventArgs e) { if (_page < _totalPages) { _page++; _ = Load(); } }
}
