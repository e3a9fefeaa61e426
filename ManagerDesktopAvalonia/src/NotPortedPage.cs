using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ManagerDesktop.Ava;

/// <summary>Stand-in page for screens not yet ported to Avalonia.</summary>
public class NotPortedPage : UserControl
{
    /// <summary>
    /// A null page still renders, because C# string concatenation treats null as empty.
    /// </summary>
    public NotPortedPage(string page)
    {
        Content = new TextBlock
        {
            Text = page + " — not yet ported to Avalonia.",
            Foreground = Brushes.Gray,
            Margin = new Avalonia.Thickness(0, 40, 0, 0),
        };
    }
}
