using System;
using System.Collections.Generic;
using System.Linq;
using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

/// <summary>
/// Turns a <see cref="Receipt"/> into bytes a receipt printer accepts. The layout is decided
/// once, and the emit step maps its styled lines onto ESC/POS or plain text.
/// </summary>
public static class ReceiptRenderer
{
    /// <summary>
    /// Lays a receipt out at <paramref name="columns"/> characters wide — 48 for 80mm rolls,
    /// 32 for 58mm ones.
    /// </summary>
    public static byte[] Render(Receipt receipt, string mediaType, int columns)
    {
        // Normalised before layout, so wrapping and emitting use the same width.
        columns = Services.TicketRenderer.NormaliseColumns(columns);
        var lines = Layout(receipt, columns);
        // Any media type other than text/plain is emitted as ESC/POS.
        return mediaType == Services.TicketRenderer.MediaPlain
            ? Services.TicketRenderer.EmitPlain(lines, columns)
            : Services.TicketRenderer.EmitEscPos(lines);
    }

    /// <summary>
    /// What a <i>printer</i> is sent — the same layout, emitted for the printer's width.
    /// Plain text is unchanged.
    /// </summary>
    public static byte[] RenderForPrinter(Receipt receipt, string mediaType, int columns)
    {
        // One normaliser across Render and RenderForPrinter, so the two paths agree on a width.
        columns = Services.TicketRenderer.NormaliseColumns(columns);

        var lines = Layout(receipt, columns);
        return mediaType == Services.TicketRenderer.MediaPlain
            ? Services.TicketRenderer.EmitPlain(lines, columns)
            : Services.TicketRenderer.EmitEscPosForPrinter(lines, columns);
    }

    public static List<Services.TicketRenderer.StyledLine> Layout(Receipt r, int cols)
    {
        string Money(long cents, string currency) => MoneyIn(cents, currency);

        var outLines = new List<Services.TicketRenderer.StyledLine>();
        // Every line a money figure is printed on, recorded as it is printed, so the
        // emit step is told which lines are amounts.
        var amountLines = new HashSet<string>();

        var h = r.header ?? new ReceiptHeader();

        // Company name: large and centred.
        if (!string.IsNullOrWhiteSpace(h.company_name))
            foreach (var w in Services.TicketRenderer.Wrap(h.company_name, Services.TicketRenderer.BigWidth(cols)))
                Line(w, true, true);

        // Missing or blank header fields add no lines, because SplitLines drops empty lines.
        foreach (var block in new[] { h.address, h.phone, h.email, h.website, h.extra_text })
            foreach (var raw in SplitLines(block))
                foreach (var w in Services.TicketRenderer.Wrap(raw, cols))
                    Line(w, false, true);

        Rule();

        // With no order number, the heading falls back to the last six characters of the order id.
        string orderHeading = r.order_number is int n
            ? $"RECEIPT No. {n}"
            : "RECEIPT " + ShortOrderId(r.order_id);
        Line(orderHeading, false, true);
        if (r.is_takeaway) Line("TAKEAWAY");

        var destination = (r.destination ?? "").Trim();
        if (destination.Length > 0)
            foreach (var w in Services.TicketRenderer.Wrap(destination, cols))
                Line(w);
        if (!string.IsNullOrWhiteSpace(r.placed_at_text))
            Line(r.placed_at_text);
        Rule();

        // Ordered items.
        foreach (var it in r.items ?? new List<ReceiptLine>())
        {
            var label = $"{it.quantity} x {it.name}";
            var amount = Money(it.line_total_cents, r.currency);
            // Long dish names wrap onto several lines, and the amount sits only on the last one.
            foreach (var wrapped in PadPairAmount(label, amount, cols))
                Line(wrapped);
        }

        // Cancelled lines, flagged and shown after the items.
        var cancelled = r.cancelled ?? new List<ReceiptLine>();
        if (cancelled.Count > 0)
        {
            Line("CANCELLED");
            // Cancelled amounts are negated, so 500 prints as a minus before the formatted 500.
            foreach (var c in cancelled)
                foreach (var w in PadPairAmount($"{c.quantity} x {c.name}", Money(-c.line_total_cents, r.currency), cols))
                    Line(w);
        }

        Rule();

        Line(PadOneAmount("Subtotal", Money(r.subtotal_cents, r.currency), cols));

        // Running subtotal through each price add-on, so every add-on is its own step on
        // the way to the total.
        long running = r.subtotal_cents;
        foreach (var addon in r.addons ?? new List<ReceiptAddon>())
        {
            foreach (var wrapped in PadPairAmount(addon.name, Money(addon.amount_cents, r.currency), cols))
                Line(wrapped);
            // Worked example: subtotal 2000 plus an add-on of 150 prints "Subtotal after …" as
            // 2150. A negative add-on lowers the running figure.
            running += addon.amount_cents;
            foreach (var wrapped in PadPairAmount(
                         $"Subtotal after {addon.name}",
                         Money(running, r.currency), cols))
                Line(wrapped);
        }

        // The remainder of the total: fees when positive, an adjustment when negative.
        if (r.fees_cents > 0)
        {
            Line(PadOneAmount("Service & fees", Money(r.fees_cents, r.currency), cols));
        }
        else if (r.fees_cents < 0)
        {
            Line(PadOneAmount("Adjustment", Money(r.fees_cents, r.currency), cols));
        }

        // A negative tip is still printed; only zero is left off.
        if (r.tip_cents != 0)
        {
            Line(PadOneAmount("Tip", Money(r.tip_cents, r.currency), cols));
        }

        var total = Money(r.total_cents, r.currency);

        // Large total — only when the restaurant asked for it and it actually fits.
        var largeTotal = ReceiptTotalStyle.Normalise(h.total_style) == "large"
                         && LargeTotalFits(total, cols);
        // Big characters take more columns, so the padding uses the big width. LargeTotalFits has
        // already ruled out wrapping; otherwise the total prints at normal size.
        Line(PadOneAmount("TOTAL", total,
                     largeTotal ? Services.TicketRenderer.BigWidth(cols) : cols),
             big: largeTotal);

        // The paid amount appears only on paid receipts.
        if (r.paid)
            Line(PadOneAmount("Paid amount",
                         Money(r.net_paid_cents, r.currency), cols));

        Rule();

        Line(r.paid ? "PAID" : "UNPAID", false, true);

        // Footer note, centred.
        foreach (var raw in SplitLines(h.footer))
            foreach (var w in Services.TicketRenderer.Wrap(raw, cols))
                Line(w, false, true);

        // A trailing blank line is added after the footer.
        Line("");
        return outLines;

        List<string> PadPairAmount(string label, string amount, int width)
        {
            var lines = PadPair(label, amount, width);
            // Only the last wrapped line carries the figure, so only it is recorded.
            amountLines.Add(lines[^1]);
            return lines;
        }

        string PadOneAmount(string label, string amount, int width)
        {
            var line = PadOne(label, amount, width);
            amountLines.Add(line);
            return line;
        }

        void Line(string text, bool big = false, bool centre = false)
        {
            // A line is flagged as an amount when its text matches a recorded amount line. This
            // works because the Pad…Amount helpers run as arguments before Line; an amount line
            // built any other way is not flagged.
            outLines.Add(new Services.TicketRenderer.StyledLine(
                Services.TicketRenderer.Printable(text), big, centre,
                amountLines.Contains(text)));
        }

        void Rule()
        {
            // The rule spans the full width.
            Line(new string('-', cols));
        }
    }

    // Negative amounts print with a leading minus before the formatted figure.
    private static string MoneyIn(long cents, string currency)
    {
        // The minus goes before the formatted absolute value: -250 → "-" + FormatCents(250).
        if (cents < 0)
            return "-" + CurrencyUtil.FormatCents(-cents, currency);

        return CurrencyUtil.FormatCents(cents, currency);
    }

    private static bool LargeTotalFits(string amount, int cols)
    {
        // "TOTAL", one space and the amount must fit within the big width.
        int width = Services.TicketRenderer.Columns("TOTAL") + 1 + Services.TicketRenderer.Columns(amount);
        return width <= Services.TicketRenderer.BigWidth(cols);
    }

    /// <summary>
    /// Pads/wraps "label .... amount", emitting the amount only on the last wrapped line so
    /// the figure stays intact on one line.
    /// </summary>
    private static List<string> PadPair(string label, string amount, int cols)
    {
        int amountWidth = Services.TicketRenderer.Columns(amount);
        // One column is kept as a gap before the amount; the label width is clamped to 1 when the
        // amount nearly fills the line.
        int labelWidth = cols - amountWidth - 1;
        if (labelWidth < 1) labelWidth = 1;

        var wrapped = Services.TicketRenderer.Wrap(label, labelWidth);
        var lines = new List<string>();
        for (int i = 0; i < wrapped.Count - 1; i++) lines.Add(wrapped[i]);
        lines.Add(PadOne(wrapped[^1], amount, cols));
        return lines;
    }

    /// <summary>"label     amount", padded to the full width.</summary>
    private static string PadOne(string label, string amount, int cols)
    {
        label = Services.TicketRenderer.Printable(label);
        amount ??= "";

        int amountWidth = Services.TicketRenderer.Columns(amount);
        int target = cols - amountWidth;
        // An amount as wide as the line or wider is returned alone, and the label is dropped.
        if (target < 1) return amount;

        int labelWidth = Services.TicketRenderer.Columns(label);
        // A label that is too long is cut to its first wrapped line, leaving at least one space
        // before the amount.
        if (labelWidth > target - 1)
        {
            label = target - 1 > 0
                ? Services.TicketRenderer.Wrap(label, target - 1)[0]
                : "";
            labelWidth = Services.TicketRenderer.Columns(label);
        }

        // The padding makes the line exactly cols wide.
        return label + new string(' ', cols - labelWidth - amountWidth) + amount;
    }

    /// <summary>The fallback when no order number is set — the trailing six of the id.</summary>
    private static string ShortOrderId(string id)
    {
        id ??= "";
        return id.Length <= 6 ? id : id[^6..];
    }

    /// <summary>
    /// One output line per source line, blanks dropped — a footer pasted with Windows line
    /// endings or blank lines between paragraphs must not print as gaps on the receipt.
    /// </summary>
    private static List<string> SplitLines(string? s)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(s)) return lines;

        foreach (var raw in s.Replace("\r\n", "\n").Split('\n'))
        {
            // Each line is trimmed, and lines that become empty are dropped.
            var cleaned = Services.TicketRenderer.Printable(raw).Trim();
            if (cleaned.Length == 0) continue;

            lines.Add(cleaned);
        }
        return lines;
    }
}
