/*
 * Shows the restaurant's tables and counters in a list and lets the user add, edit or delete each
 * one, save its QR image, or open its public menu link. Load fetches the tables and the
 * restaurant, then fills the list and the summary text. Saving in the dialog or deleting an entry
 * calls Load again. Each row button carries its Table in Tag, and every handler reads it from
 * there before acting.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using ManagerDesktop.Models;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Pages;

public partial class TablesPage : UserControl
{
    private List<Table> _tables = [];
    /// <summary>
    /// Load fills this from the restaurant's restaurant_url. Before that, or if the restaurant
    /// comes back null, OnOpenLink builds the menu link from an empty value.
    /// </summary>
    private string _restaurantUrl = "";

    public TablesPage()
    {
        InitializeComponent();
        // The task is discarded because Load catches its own exceptions and shows them in a
        // dialog.
        _ = Load();
    }

    Visual? Owner => this;

    async Task Load()
    {
        try
        {
            // Both requests start before either is awaited, so they run at the same time.
            var tablesTask = ApiService.GetTables();
            var restTask = ApiService.GetRestaurant();
            // A null result becomes an empty list, so the counts and the empty-state text still
            // work.
            _tables = await tablesTask ?? new();
            var rest = await restTask;
            if (rest != null) _restaurantUrl = rest.restaurant_url;
            TableList.ItemsSource = _tables;
            var counters = _tables.Count(t => t.IsCounter);
            // For example, 7 entries with 2 counters gives "5 tables · 2 counters".
            TxtSub.Text = $"{_tables.Count - counters} tables · {counters} counters · " +
                          "Tables and counters together count towards your plan";
            TxtEmpty.IsVisible = _tables.Count == 0;
        }
        catch (Exception ex) { await MessageDialog.Info(Owner, ex.Message, "Error"); }
    }

    /// <summary>
    /// A null table opens the dialog in create mode for the given kind.
    /// </summary>
    async void OnAdd(object? s, RoutedEventArgs e) => await OpenDialog(null, "table");
    async void OnAddCounter(object? s, RoutedEventArgs e) => await OpenDialog(null, "counter");
    async void OnEdit(object? s, RoutedEventArgs e)
    {
        if (s is Button c && c.Tag is Table t) await OpenDialog(t, t.kind);
    }

    async void OnDelete(object? s, RoutedEventArgs e)
    {
        if (s is not Button c || c.Tag is not Table t) return;
        var noun = t.IsCounter ? "counter" : "table";
        if (!await MessageDialog.Confirm(Owner, $"Delete {noun} \"{t.name}\"?\n\n" +
            $"Orders placed from this {noun} will be shown as \"Deleted Table\".", "Confirm")) return;
        // The list is reloaded from the server rather than the row being removed locally.
        try { await ApiService.DeleteTable(t.id); await Load(); }
        catch (Exception ex) { await MessageDialog.Info(Owner, ex.Message, "Error"); }
    }

    async void OnDownloadQR(object? s, RoutedEventArgs e)
    {
        if (s is not Button c || c.Tag is not Table t) return;
        try
        {
            var bytes = await ApiService.FetchImageBytes(ApiService.TableQRUrl(t.id));
            var top = TopLevel.GetTopLevel(this);
            // Without a top level there is no storage provider, so the fetched bytes are dropped.
            if (top == null) return;
            var file = await top.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                SuggestedFileName = $"table-{t.name}-qr.png",
                DefaultExtension = "png",
                FileTypeChoices = [new Avalonia.Platform.Storage.FilePickerFileType("PNG Image") { Patterns = new[] { "*.png" } }]
            });
            // Null means the user cancelled the save picker.
            if (file == null) return;
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(bytes);
        }
        catch (Exception ex) { await MessageDialog.Info(Owner, ex.Message, "Error"); }
    }

    void OnOpenLink(object? s, RoutedEventArgs e)
    {
        if (s is not Button b || b.Tag is not Table t) return;
        var url = PublicUrls.TableMenu(_restaurantUrl, t.id);
        UrlLauncher.Open(this, url);
    }

    async Task OpenDialog(Table? table, string kind)
    {
        if (Owner == null) return;
        var dlg = new TableDialog(table, kind);
        // The list is reloaded only when the dialog returns true.
        if (await dlg.ShowDialog<bool>(Owner)) await Load();
    }
}
