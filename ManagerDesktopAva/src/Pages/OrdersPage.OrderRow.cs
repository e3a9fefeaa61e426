/*
 * Builds, in code rather than markup, the visual tree for one order row on the orders page: a
 * rounded card whose texts, visibility and style classes are bound to properties of the order
 * object set as its data context. BuildOrderRow assembles the tree and uses the static helpers for
 * repeated pieces: type marks, print-state classes and small action buttons. Classes such as
 * counter, takeaway, paid and the print states are only switched on and off here, and styles that
 * select on them decide how each one looks. The row and each action button keep the bound order in
 * Tag beside their page click handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ManagerDesktop.Ava.Pages;

public partial class OrdersPage : UserControl
{
    /// <summary>
    /// A new tree is made on every call, and data arrives only through bindings, so the same
    /// builder serves any order object that exposes the bound property names.
    /// </summary>
    private Control BuildOrderRow()
    {
        // Resources are cast with as, so a missing or wrongly typed resource leaves the property
        // null instead of throwing. The two base classes are fixed here, while counter and
        // takeaway are added or removed by the bindings below.
        var row = new Border
        {
            Background = this.FindResource("SurfaceBrush") as IBrush,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = new Cursor(StandardCursorType.Hand),
            Classes = { "ordertype", "orderrow" }
        };
        row.BindClass("counter", new Binding("IsCounterOrder"), null);
        row.BindClass("takeaway", new Binding("IsTakeAwayOrder"), null);
        row.PointerPressed += OnRowClick;
        // A binding with no path targets the data context itself, so Tag holds the whole order
        // object.
        row.Bind(TagProperty, new Binding());

        // The inner layer uses radius 9 against the outer 10 so it sits inside the outer corners,
        // and the typewash class lets styles tint it by order type.
        var wash = new Border
        {
            CornerRadius = new CornerRadius(9),
            Classes = { "typewash" }
        };
        row.Child = wash;

        var dock = new DockPanel();
        wash.Child = dock;

        // This strip is three units wide and docked left, and its radius rounds only the left
        // corners to match the wash.
        var bar = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(9, 0, 0, 9),
            Classes = { "typebar" }
        };
        DockPanel.SetDock(bar, Dock.Left);
        dock.Children.Add(bar);

        var content = new StackPanel
        {
            Margin = new Thickness(13, 12, 16, 12),
            Spacing = 6
        };
        // Added after the bar, this is the DockPanel's last child, so with the default last-child
        // fill it takes all remaining width.
        dock.Children.Add(content);

        // This is the header line of the card, and the children below are added to it in their
        // display order: time, marks, status, payment, print state, count, actions and total.
        var flow = new FlowRow
        {
            Spacing = 8,
            LineSpacing = 8
        };
        content.Children.Add(flow);

        // The fixed width of 120 keeps the marks that follow aligned across rows.
        var created = new TextBlock
        {
            Width = 120,
            Foreground = this.FindResource("MutedBrush") as IBrush,
            FontFamily = this.FindResource("MonoFont") as FontFamily,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        created.Bind(TextBlock.TextProperty, new Binding("CreatedDisplay"));
        flow.Children.Add(created);

        var marks = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        flow.Children.Add(marks);

        marks.Children.Add(MakeMark("OrderTypeMark"));

        // The pickup mark shows only while HasPickup is true, but the type mark beside it has no
        // visibility binding.
        var pickup = MakeMark("PickupDisplay");
        pickup.Bind(IsVisibleProperty, new Binding("HasPickup"));
        marks.Children.Add(pickup);

        // The width cap of 260 and the ellipsis stop a long table name from widening the header.
        var table = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 260,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        table.Bind(TextBlock.TextProperty, new Binding("TableDisplay"));
        marks.Children.Add(table);

        var status = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 4, 10, 4),
            Background = this.FindResource("Surface3Brush") as IBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        var statusText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        status.Child = statusText;
        flow.Children.Add(status);

        // The payment pill always has the pay class and gains paid from PaidBinding, and its text
        // gets the same switch so that both the text and the background styles can change.
        var payment = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "pay" }
        };
        payment.BindClass("paid", PaidBinding(), null);
        var paymentText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Classes = { "paytext" }
        };
        paymentText.Bind(TextBlock.TextProperty, new Binding("PaymentLabel"));
        paymentText.BindClass("paid", PaidBinding(), null);
        payment.Child = paymentText;
        flow.Children.Add(payment);

        // The print pill hides completely when HasPrintStatus is false, and otherwise
        // BindPrintClasses switches its state classes on both the pill and its text.
        var print = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "print" }
        };
        BindPrintClasses(print);
        print.Bind(IsVisibleProperty, new Binding("HasPrintStatus"));
        var printText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Classes = { "printtext" }
        };
        printText.Bind(TextBlock.TextProperty, new Binding("PrintLabel"));
        BindPrintClasses(printText);
        print.Child = printText;
        flow.Children.Add(print);

        var itemCount = new TextBlock
        {
            Foreground = this.FindResource("Text2Brush") as IBrush,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        itemCount.Bind(TextBlock.TextProperty, new Binding("ItemCount"));
        flow.Children.Add(itemCount);

        // Each button shows only while its own flag is true, so a row may show none of them.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The actions panel and the total below both set FlowRow's PushRight attached value.
        FlowRow.SetPushRight(actions, true);
        flow.Children.Add(actions);

        actions.Children.Add(MakeRowButton("Force Kitchen Print", OnForcePrint, new Binding("CanForcePrint")));
        actions.Children.Add(MakeRowButton("Cancel Kitchen Print", OnDontPrint, new Binding("CanDontPrint")));
        actions.Children.Add(MakeRowButton("Kitchen Reprint", OnReprint, new Binding("CanReprint")));
        // The receipt button reuses the paid test, so it appears under the same condition that
        // gives the payment pill its paid class.
        actions.Children.Add(MakeRowButton("Show receipt", OnReceiptOrder, PaidBinding()));

        var total = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(4, 0, 0, 0),
            Foreground = this.FindResource("AccentBrush") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "ordertotal" }
        };
        total.Bind(TextBlock.TextProperty, new Binding("TotalDisplay"));
        FlowRow.SetPushRight(total, true);
        flow.Children.Add(total);

        // This is the card's second line, aligned right: the paid amount, an optional refund
        // block, then the net paid.
        var amounts = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 2
        };
        content.Children.Add(amounts);

        var paid = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            FontSize = 12,
            Foreground = this.FindResource("Text2Brush") as IBrush,
            Classes = { "paidamount" }
        };
        paid.Bind(TextBlock.TextProperty, new Binding("PaidDisplay"));
        amounts.Children.Add(paid);

        var refunds = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 2,
            Classes = { "refunds" }
        };
        // The whole refund block, heading and list together, hides when HasRefunded is false.
        refunds.Bind(IsVisibleProperty, new Binding("HasRefunded"));
        amounts.Children.Add(refunds);

        var refunded = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            FontSize = 12,
            Foreground = this.FindResource("Text2Brush") as IBrush,
            Classes = { "refunded" }
        };
        refunded.Bind(TextBlock.TextProperty, new Binding("RefundedDisplay"));
        refunds.Children.Add(refunded);

        // The template ignores both of its arguments and builds each entry with BuildRefundText,
        // and the ItemsControl gives each generated entry its refund as data context.
        var refundList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildRefundText())
        };
        // The path is the lowercase refunds member, unlike the PascalCase display properties
        // beside it.
        refundList.Bind(ItemsControl.ItemsSourceProperty, new Binding("refunds"));
        refunds.Children.Add(refundList);

        var netPaid = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("Text2Brush") as IBrush,
            Classes = { "netpaid" }
        };
        netPaid.Bind(TextBlock.TextProperty, new Binding("NetPaidDisplay"));
        amounts.Children.Add(netPaid);

        return row;
    }

    /// <summary>
    /// Builds a small bordered label whose text binds to the given path on the row's data context,
    /// and its right margin of 8 spaces out marks placed next to each other.
    /// </summary>
    private static Border MakeMark(string textPath)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "typemark" }
        };

        var text = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Classes = { "typemarktext" }
        };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));

        border.Child = text;
        return border;
    }

    /// <summary>
    /// Compares payment_status with "paid" through the StrEq resource converter. A new Binding is
    /// returned on every call, so each target gets its own instance.
    /// </summary>
    private Binding PaidBinding() => new Binding("payment_status")
    {
        Converter = this.FindResource("StrEq") as IValueConverter,
        ConverterParameter = "paid"
    };

    /// <summary>
    /// The four flags are separate bindings, so more than one class can be set at once if the order
    /// reports more than one of them as true.
    /// </summary>
    private static void BindPrintClasses(StyledElement element)
    {
        element.BindClass("partial", new Binding("IsPartiallyPrinted"), null);
        element.BindClass("printing", new Binding("IsPrintingOrScheduled"), null);
        element.BindClass("printed", new Binding("IsPrinted"), null);
        element.BindClass("skipped", new Binding("IsPrintSkipped"), null);
    }

    /// <summary>
    /// The handler is attached directly, Tag carries the data context so the order stays with the
    /// button, and the given binding alone decides visibility.
    /// </summary>
    private static Button MakeRowButton(string text, EventHandler<RoutedEventArgs> onClick, IBinding isVisible)
    {
        var button = new Button
        {
            Content = text,
            Classes = { "ghost", "small" }
        };
        button.Click += onClick;
        button.Bind(TagProperty, new Binding());
        button.Bind(IsVisibleProperty, isVisible);
        return button;
    }
}
