using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

/// <summary>
/// Everything a receipt says, decided in one place.
///
/// <see cref="Build"/> reads a live order together with the restaurant's receipt header.
/// The printing itself is <see cref="PrintAsync"/> and <see cref="Preview"/>, kept apart:
/// printing sends to every ready printer, while the preview only lays the receipt out as text.
/// </summary>
public static class ReceiptPrinting
{
    /// <summary>
    /// Builds the receipt for an order from the restaurant's receipt header.
    /// The platform / processing fee is the remainder between total and subtotal + tip + add-ons.
    /// </summary>
    public static Receipt Build(Order order, ReceiptHeader header, string currency)
    {
        // The dish subtotal is needed first; the fee below is whatever the total leaves over.
        var (items, cancelled, subtotal) = DishLines(order.items);

        // Each add-on is its own line, so a charge behind one cannot hide inside another line.
        var addons = new List<ReceiptAddon>();
        long addonsTotal = 0;
        // A null add-on list counts as none.
        foreach (var a in order.price_addons ?? new List<OrderPriceAddon>())
        {
            addonsTotal += a.amount_cents;
            addons.Add(new ReceiptAddon { name = a.name, amount_cents = a.amount_cents });
        }
        var tip = order.tip;

        return new Receipt
        {
            header = header,
            order_number = order.order_number,
            order_id = order.order_id,
            destination = DestinationOf(order),
            is_takeaway = string.IsNullOrEmpty(order.table_id),
            placed_at_text = TimeZoneUtil.Format(order.created_at, "yyyy-MM-dd HH:mm"),
            currency = currency,
            items = items,
            cancelled = cancelled,
            addons = addons,
            subtotal_cents = subtotal,
            tip_cents = tip,
            fees_cents = order.total - tip - subtotal - addonsTotal,
            total_cents = order.total,
            net_paid_cents = order.NetPaid,
            paid = order.payment_status == "paid",
        };
    }

    /// <summary>
    /// Splits an order's dish lines into what was ordered and what was cancelled, and totals
    /// what was served.
    /// </summary>
    public static (List<ReceiptLine> items, List<ReceiptLine> cancelled, long subtotal)
        DishLines(IEnumerable<OrderItem> orderItems)
    {
        var items = new List<ReceiptLine>();
        var cancelled = new List<ReceiptLine>();
        long subtotal = 0;

        foreach (var i in orderItems ?? Enumerable.Empty<OrderItem>())
        {
            // A line with no quantity contributes nothing and prints nowhere on the receipt.
            if (i.quantity <= 0) continue;

            // Math.Round rounds a midpoint to the even neighbour: 12.5 → 12, 13.5 → 14.
            long unit = (long)Math.Round(i.price);
            // Clamped so an oversized cancelled count cannot make the subtotal negative: quantity
            // 2 with 5 cancelled counts as 2 cancelled, adding 0.
            int cancelledQty = Math.Min(i.qty_cancelled, i.quantity);

            items.Add(new ReceiptLine
            {
                name = i.name, quantity = i.quantity, line_total_cents = unit * i.quantity,
            });

            // The cancelled part of this line is listed separately — it was ordered, then withdrawn.
            if (cancelledQty > 0)
                cancelled.Add(new ReceiptLine
                {
                    name = i.name, quantity = cancelledQty, line_total_cents = unit * cancelledQty,
                });

            // The subtotal only counts what was not cancelled.
            subtotal += unit * (i.quantity - cancelledQty);
        }

        return (items, cancelled, subtotal);
    }

    /// <summary>The table's name, or the customer's name when there is no table.</summary>
    static string DestinationOf(Order o)
    {
        var table = (o.table_name ?? "").Trim();
        if (table.Length > 0) return table;
        return (o.customer_name ?? "").Trim();
    }

    /// <summary>
    /// Prints the receipt on every ready printer. Returns the failures, each with the
    /// printer's own name.
    /// </summary>
    public static async Task<List<string>> PrintAsync(Receipt receipt)
    {
        var failures = new List<string>();
        // Each printer renders at its own width and format, and one printer failing does not stop
        // the others.
        foreach (var printer in ReceiptPrinters.Ready)
        {
            try
            {
                var bytes = ReceiptRenderer.RenderForPrinter(receipt, printer.media_type, printer.paper_columns);
                await RawPrinting.SendRawAsync(printer.transport, printer.target, bytes);
            }
            catch (Exception e)
            {
                // Prefixed with the printer's name so the caller can tell which device failed.
                failures.Add($"{printer.name}: {e.Message}");
            }
        }
        return failures;
    }

    /// <summary>
    /// The receipt laid out as text, for the in-app preview.
    ///
    /// Laid out at the columns of the first printer that is ready, or 48 when there is none.
    /// </summary>
    public static string Preview(Receipt receipt)
    {
        var reference = ReceiptPrinters.Ready.FirstOrDefault();
        // With no ready printer the preview uses 48 columns, the 80mm width.
        var columns = reference?.paper_columns ?? TicketRenderer.Columns80mm;

        // The preview box wants lines, which is what the plain-text rendering is.
        var bytes = ReceiptRenderer.Render(receipt, TicketRenderer.MediaPlain, columns);
        // The plain-text rendering is decoded as UTF-8 for display.
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}
