/*
 * Builds a small right-aligned text block for the orders page that shows the "Display" value of
 * its data context, styled through the "refund" class.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ManagerDesktop.Ava.Pages;

public partial class OrdersPage : UserControl
{
  private Control BuildRefundText()
  {
    var text = new TextBlock
    {
      HorizontalAlignment = HorizontalAlignment.Right,
      FontSize = 12,
    };
    text.Classes.Add("refund");
    text.Bind(TextBlock.TextProperty, new Binding("Display"));
    // When the "Text2Brush" resource is missing, the foreground is left to the styles; a resource
    // that is not a brush sets it to null.
    if (this.TryFindResource("Text2Brush", out var brush))
      text.Foreground = brush as IBrush;
    return text;
  }
}
