using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ManagerDesktop.Models;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava.Dialogs;

/// <summary>
/// The customer's receipt for this order, plus the QR code the customer scans
/// to save the receipt as a PDF. The receipt can be printed on this computer's
/// receipt printers or saved as a PDF.
/// </summary>
/// <remarks>
/// Orders older than the server's 90-day retention window are rebuilt from this
/// computer's own history. Those print and download as usual, but offer no QR link.
/// </remarks>
internal partial class ReceiptView : DialogBase
{
    private readonly string _orderId;
    private readonly TextBlock _text;
    private readonly Image _qr;
    private readonly StackPanel _qrPanel;
    private readonly TextBlock _qrLink;
    private readonly TextBlock _qrNote;
    private readonly Border _paper;
    private readonly TextBlock _status;
    private readonly Button _print;
    private readonly Button _qrButton;
    private readonly Button _download;

    private ReceiptResponse _data;
    /// <summary>
    /// True once the server no longer holds this order (past its 90-day
    /// retention window) and the receipt was rebuilt from this computer's own
    /// history. The PDF is then rendered from the receipt itself.
    /// </summary>
    private bool _fromLocalHistory;

    public ReceiptView(string orderId)
    {
        _orderId = orderId;

        Width = 480;
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = "Receipt", FontSize = 16, FontWeight = FontWeight.Bold });

        _text = new TextBlock
        {
            Text = "Loading…",
            FontFamily = new FontFamily("Consolas, Menlo, DejaVu Sans Mono, monospace"),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#111111")),
            TextWrapping = TextWrapping.NoWrap
        };
        var scroller = new ScrollViewer
        {
            MaxHeight = 400,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _text
        };
        _paper = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Child = scroller
        };
        panel.Children.Add(_paper);

        _qr = new Image { Width = 240, Height = 240, HorizontalAlignment = HorizontalAlignment.Center };
        _qrLink = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
        _qrNote = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Text = "The customer scans this with their phone to save the receipt as a PDF."
        };
        _qrPanel = new StackPanel { IsVisible = false, Spacing = 10 };
        _qrPanel.Children.Add(new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = _qr
        });
        _qrPanel.Children.Add(_qrNote);
        _qrPanel.Children.Add(_qrLink);
        panel.Children.Add(_qrPanel);

        _status = new TextBlock { IsVisible = false, FontSize = 11, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_status);

        _print = new Button { Content = "Print", IsEnabled = false };
        _print.Classes.Add("accent");
        _print.Click += async (_, _) => await PrintIt();

        _qrButton = new Button { Content = "QR", IsEnabled = false };
        _qrButton.Classes.Add("ghost");
        _qrButton.Click += async (_, _) => await ToggleQr();

        _download = new Button { Content = "Download", IsEnabled = false };
        _download.Classes.Add("ghost");
        _download.Click += async (_, _) => await DownloadIt();

        var close = new Button { Content = "Close" };
        close.Classes.Add("ghost");
        close.Click += (_, _) => Close(true);

        panel.Children.Add(new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { Spaced(close), Spaced(_download), Spaced(_qrButton), _print }
        });

        Content = panel;
        // The call is not awaited; Load catches its own errors. The buttons stay disabled until a
        // receipt is loaded.
        _ = Load();
    }

    private static Control Spaced(Control c)
    {
        // The right margin spaces out the buttons. _print is last and needs none.
        c.Margin = new Thickness(0, 0, 8, 0);
        return c;
    }

    private async Task Load()
    {
        try
        {
            _data = await ApiService.GetOrderReceipt(_orderId);
            if (_data is null)
            {
                _text.Text = "That order could not be loaded.";
                return;
            }
            // Records the header in this computer's history, which the 404 path below rebuilds
            // from. The restaurant id falls back to 0 when no user is signed in.
            LocalReceipt.Remember(AuthService.CurrentUser?.restaurant_id ?? 0, _data.receipt.header);

            _text.Text = ReceiptPrinting.Preview(_data.receipt);
            _print.IsEnabled = _download.IsEnabled = _qrButton.IsEnabled = true;
            // An expired link hides the QR button, even though it is enabled.
            _qrButton.IsVisible = !_data.LinkExpired;
        }
        catch (Exception ex) when (ex is not ApiException { StatusCode: 404 })
        {
            // Every failure except a 404 lands here, because of the filter. Only a 404 reaches the
            // rebuild below.
            _text.Text = $"The receipt could not be loaded: {ex.Message}\nPlease try again.";
            return;
        }
        catch (Exception ex)
        {
            // A 404: the order is beyond the server's 90-day retention window.
            // The receipt is rebuilt from this computer's own history for
            // printing or downloading.
            _data = LocalReceipt.Build(_orderId);
            // Null when this computer has no history for the order. The 404 message is then shown,
            // and the buttons stay disabled.
            if (_data is null)
            {
                _text.Text = ex.Message;
                return;
            }
            // Set before the buttons are enabled, so DownloadIt always takes the render path for
            // this receipt.
            _fromLocalHistory = true;

            _text.Text = ReceiptPrinting.Preview(_data.receipt);
            _print.IsEnabled = _download.IsEnabled = true;
            // The QR button stays disabled and hidden here, because a rebuilt receipt has no link
            // to share.
            _qrButton.IsVisible = false;
            ShowStatus("This order is older than the 90 days the server keeps. The receipt comes from this computer's own history — it prints and downloads as usual, but there is no link to share by QR.", true);
            return;
        }
    }

    /// <summary>
    /// Sends the receipt to this computer's receipt printers.
    /// </summary>
    private async Task PrintIt()
    {
        // _data stays null when loading failed, so the handlers do nothing.
        if (_data is null) return;
        if (!ReceiptPrinters.Any)
        {
            ShowStatus("This computer has no receipt printer yet. Add one in Receipt Printers.", false);
            return;
        }

        var failures = await ReceiptPrinting.PrintAsync(_data.receipt);
        // On success the count comes from the ready printers. On failure, each failure is shown on
        // its own line.
        if (failures.Count == 0)
            ShowStatus($"Sent to {ReceiptPrinters.Ready.Count} printer(s).", true);
        else
            ShowStatus(string.Join("\n", failures), false);
    }

    private async Task ToggleQr()
    {
        if (_data is null) return;
        // The QR panel and the receipt paper take turns in the same space. Exactly one of them is
        // visible.
        var show = !_qrPanel.IsVisible;
        _qrPanel.IsVisible = show;
        _paper.IsVisible = !show;
        _qrButton.Content = show ? "Receipt" : "QR";
        // The bitmap is fetched once and kept in _qr.Source. A failed fetch leaves it null, so the
        // next time the QR is shown it tries again.
        if (!show || _qr.Source is not null) return;

        _qrLink.Text = _data.receipt_url;
        try
        {
            using var stream = new MemoryStream(
                await ApiService.FetchImageBytes(ApiService.ReceiptQRUrl(_data.restaurant_url, _data.order_id)));
            _qr.Source = new Avalonia.Media.Imaging.Bitmap(stream);
        }
        catch (Exception ex)
        {
            ShowStatus("Could not load the QR code: " + ex.Message, false);
        }
    }

    /// <summary>
    /// Saves the receipt as a PDF on this computer. When this receipt came from
    /// this computer's own history, the PDF is rendered from the receipt itself
    /// rather than fetched for the order.
    /// </summary>
    private async Task DownloadIt()
    {
        if (_data is null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        try
        {
            var receipt = _data.receipt;
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save receipt",
                SuggestedFileName = receipt.file_name,
                DefaultExtension = "pdf",
                FileTypeChoices = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } }
            });
            // Null when the save picker is cancelled.
            if (file is null) return;

            // A local-history order gets a 404 from the server, so the PDF can't be fetched by
            // order id. It is rendered from the receipt held here.
            var pdf = _fromLocalHistory
                ? await ApiService.RenderReceiptPdf(receipt)
                : await ApiService.GetOrderReceiptPdf(_orderId);

            // The file is opened only after the PDF bytes arrive, so a failed fetch or render
            // writes nothing to it.
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(pdf);

            ShowStatus($"Saved {file.Name}.", true);
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, false);
        }
    }

    private void ShowStatus(string text, bool ok)
    {
        _status.IsVisible = true;
        _status.Text = text;
        _status.Foreground = ok ? Brushes.MediumSeaGreen : Brushes.IndianRed;
    }
}
