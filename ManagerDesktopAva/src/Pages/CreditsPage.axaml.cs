/*
 * Loads the credit balance and history into the page, once on construction and again on refresh,
 * showing a loading text during each load and the exception message if it fails.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Pages;

public partial class CreditsPage : UserControl
{
    public CreditsPage()
    {
        InitializeComponent();
        // Not awaited; errors are caught inside Load.
        _ = Load();
    }

    private async Task Load()
    {
        TxtLoading.IsVisible = true;
        TxtError.IsVisible = false;
        try
        {
            var data = await ApiService.GetCredits();
            // A missing response or balance shows as 0.
            TxtBalance.Text = CurrencyUtil.FormatCents(data?.credits_balance ?? 0, "usd");
            HistoryGrid.ItemsSource = data?.history;
        }
        catch (Exception ex)
        {
            TxtError.Text = ex.Message;
            TxtError.IsVisible = true;
        }
        finally
        {
            TxtLoading.IsVisible = false;
        }
    }

    private async void OnRefresh(object? s, RoutedEventArgs e) => await Load();
}
