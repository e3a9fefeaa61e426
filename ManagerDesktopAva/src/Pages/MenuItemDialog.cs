using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ManagerDesktop.Ava;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ManagerDesktop.Ava.Pages;

// Create/edit dialog for a menu item. Returns a DishChange (null on cancel).
public class MenuItemDialog : DialogBase
{
    readonly TextBox _name = new(), _desc = new(), _price = new(), _sort = new();
    readonly ComboBox _cat = new();
    MenuPhoto? _photo; // chosen photo, already shrunk under 200KB
    ChosenPhoto? _chosen; // the original, held so it can be re-adjusted any time
    /// <summary>
    /// Only meaningful once _chosen is set; AdjustImage reads it only in that case.
    /// </summary>
    PhotoPart _chosenPart; // the part of it last kept
    /// <summary>
    /// Adjust stays hidden until the first crop succeeds, since there is nothing to re-adjust
    /// before then.
    /// </summary>
    readonly Button _pick = new() { Content = "Choose Image" }, _adjust = new() { Content = "Adjust", IsVisible = false }, _ok = new() { Content = "OK" };
    readonly Image _preview = new();
    readonly TextBlock _err = new();

    public DishChange? Dish { get; private set; }
    public MenuPhoto? Photo { get; private set; }

    // heldPhoto: a photo already picked on an earlier dialog (e.g. a duplicate); when
    // editing, its bytes are shown as the preview instead of fetching the stored image.
    public MenuItemDialog(List<CategoryVM> cats, MenuItemVM? editing, MenuPhoto? heldPhoto = null)
    {
        Title = editing is null ? "New Menu Item" : "Edit Item";
        Width = 440; Height = 516; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = Title, FontSize = 16, FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 20) });
        AddField(panel, "Name *", _name);
        AddField(panel, "Description", _desc);
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var priceCol = new StackPanel { Margin = new Thickness(0, 0, 6, 12) };
        priceCol.Children.Add(Lbl("Price * (" + CurrencyUtil.Current.ToUpperInvariant() + ")"));
        priceCol.Children.Add(_price);
        Grid.SetColumn(priceCol, 0);
        row.Children.Add(priceCol);

        _cat.Items.Add(new ComboBoxItem { Content = "None", Tag = null });
        foreach (var c in cats)
            _cat.Items.Add(new ComboBoxItem { Content = c.name, Tag = c.id });
        _cat.SelectedIndex = 0;
        var catCol = new StackPanel { Margin = new Thickness(6, 0, 0, 12) };
        catCol.Children.Add(Lbl("Category"));
        catCol.Children.Add(_cat);
        Grid.SetColumn(catCol, 1);
        row.Children.Add(catCol);
        panel.Children.Add(row);
        AddField(panel, "Sort Order", _sort);

        // image row
        var imgRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        _pick.Classes.Add("ghost"); _pick.Classes.Add("small");
        _pick.Click += PickImage;
        imgRow.Children.Add(_pick);
        _preview.Width = 80; _preview.Height = 60;
        _preview.Margin = new Thickness(10, 0, 0, 0);
        _preview.Stretch = Stretch.UniformToFill;
        imgRow.Children.Add(_preview);
        _adjust.Classes.Add("ghost"); _adjust.Classes.Add("small");
        _adjust.Margin = new Thickness(10, 0, 0, 0); _adjust.VerticalAlignment = VerticalAlignment.Bottom;
        _adjust.Click += AdjustImage;
        imgRow.Children.Add(_adjust);
        panel.Children.Add(imgRow);

        _err.Margin = new Thickness(0, 0, 0, 8); _err.IsVisible = false;
        _err.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        _err.Foreground = Brushes.IndianRed;
        panel.Children.Add(_err);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost");
        // Closing with false leaves Dish and Photo null, which callers treat as cancel.
        cancel.Click += delegate { Close(false); };
        _ok.Classes.Add("accent");
        _ok.Click += Ok;
        btns.Children.Add(cancel); btns.Children.Add(_ok);
        panel.Children.Add(btns);

        // The window has a fixed size, so the scroller keeps a wrapped error message and the
        // buttons reachable.
        Content = new ScrollViewer { Content = panel };

        if (editing != null)
        {
            _name.Text = editing.name;
            _desc.Text = editing.description;
            // Read back in the typed currency, so OK returns it unchanged.
            _price.Text = CurrencyUtil.TypedText(editing.price, CurrencyUtil.Current);
            _sort.Text = editing.sort_order.ToString();
            // An item whose category_id is missing from cats stays on "None" (index 0); a null
            // category_id also matches "None".
            for (var i = 0; i < _cat.Items.Count; i++)
                if (_cat.Items[i] is ComboBoxItem it && (string?)it.Tag == editing.category_id)
                { _cat.SelectedIndex = i; break; }
            // A held photo wins over the stored image, so the preview matches what will be
            // uploaded.
            if (heldPhoto != null) SetPreview(heldPhoto.Bytes);
            else if (!string.IsNullOrEmpty(editing.image_url))
                _ = SetPreviewRemote(ApiService.BaseUrl + editing.image_url);
        }
    }

    async void PickImage(object? s, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp" } },
            },
        });
        var file = files.FirstOrDefault();
        if (file is null) return;
        var path = file.TryGetLocalPath();
        // Files without a local path are ignored without a message.
        if (path is null) return;
        // Reading and decoding can take a few seconds; keep the window live and say
        // so, rather than freezing with no feedback.
        await Busy(async () =>
        {
            var chosen = await Task.Run(async () =>
                MenuPhotoCropDialog.Read(await File.ReadAllBytesAsync(path), Path.GetFileName(path)));
            // Read gives null when it cannot use the file, which is reported as the same shrink
            // failure.
            if (chosen is null) { CannotShrink(); return; }
            // A null start lets the crop dialog choose its own initial part for a fresh photo.
            await Crop(chosen, null);
        });
    }

    // Reopen the crop against the photo already chosen, starting where the last
    // crop ended, so it can be nudged without losing that position.
    async void AdjustImage(object? s, RoutedEventArgs e)
    {
        if (_chosen is { } chosen)
            await Busy(() => Crop(chosen, _chosenPart));
    }

    // Let the user choose and adjust the crop, then shrink it to fit under 200KB.
    async Task Crop(ChosenPhoto chosen, PhotoPart? start)
    {
        var crop = new MenuPhotoCropDialog(chosen, start);
        // Cancelling the crop returns here without touching the current photo, preview or error.
        if (!await crop.ShowDialog<bool>(this) || crop.Part is not { } kept) return;

        // The shrinking decodes and re-encodes the photo repeatedly, which takes
        // seconds on a large one; do it off the UI thread so the app stays live.
        var photo = await Task.Run(() => MenuPhotoFit.Fit(chosen.Bytes, chosen.FileName, kept));
        if (photo is null) { CannotShrink(); return; }

        // The photo, original and crop are only replaced after a successful shrink, so a cancelled
        // or failed adjust leaves the previous photo in place.
        _err.IsVisible = false;
        _photo = photo;
        _chosen = chosen;
        _chosenPart = kept;
        _adjust.IsVisible = true;
        SetPreview(photo.Bytes);
    }

    // Holds the form while one of the long-running photo operations runs: the buttons
    // are disabled, any problem is shown, and the UI is released in every case. Without
    // this, an exception in the completion leaves the buttons disabled for good.
    async Task Busy(Func<Task> work)
    {
        // Disabling pick, adjust and OK together stops a second photo operation or a submit from
        // overlapping one that is still running.
        _pick.IsEnabled = _adjust.IsEnabled = _ok.IsEnabled = false;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            _err.Text = ex.Message;
            _err.IsVisible = true;
        }
        finally
        {
            _pick.IsEnabled = _adjust.IsEnabled = _ok.IsEnabled = true;
        }
    }

    void CannotShrink()
    {
        _err.Text = "Could not shrink this photo to 200KB. Choose a JPG, PNG or WebP photo.";
        _err.IsVisible = true;
    }

    void SetPreview(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            _preview.Source = new Bitmap(ms);
        }
        catch { /* not a renderable image; the upload will still decide */ }
    }

    async Task SetPreviewRemote(string url)
    {
        try { SetPreview(await ApiService.FetchImageBytes(url)); }
        catch { /* preview unavailable; still editable */ }
    }

    void Ok(object? s, RoutedEventArgs e)
    {
        _err.IsVisible = false;
        // Whitespace-only names are rejected here; the name is trimmed when the DishChange is
        // built.
        if (string.IsNullOrWhiteSpace(_name.Text)) { _err.Text = "Name is required."; _err.IsVisible = true; return; }
        // Money is typed in the active currency; the wire still wants cents.
        var cents = CurrencyUtil.ParseTyped(_price.Text, CurrencyUtil.Current);
        if (cents == null)
        { _err.Text = CurrencyUtil.TypedProblem(_price.Text, CurrencyUtil.Current); _err.IsVisible = true; return; }
        // The upper bound keeps the (uint) cast below from wrapping; anything outside
        // 1..uint.MaxValue cents is rejected before a DishChange is built.
        if (cents is <= 0 or > uint.MaxValue) { _err.Text = "Price must be greater than 0."; _err.IsVisible = true; return; }
        Photo = _photo; // the photo, already shrunk under 200KB (null if unchanged)
        Dish = new DishChange(
            (_name.Text ?? "").Trim(),
            (_desc.Text ?? "").Trim(),
            (uint)cents.Value,
            (_cat.SelectedItem as ComboBoxItem)?.Tag as string,
            int.TryParse(_sort.Text, out var so) ? so : 0);
        Close(true);
    }

    static TextBlock Lbl(string t) => new()
    {
        Text = t, FontSize = 11, FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 0, 0, 4), Foreground = Brushes.Gray,
    };

    static void AddField(StackPanel p, string label, TextBox tb)
    {
        p.Children.Add(Lbl(label));
        tb.Margin = new Thickness(0, 0, 0, 12);
        p.Children.Add(tb);
    }
}
