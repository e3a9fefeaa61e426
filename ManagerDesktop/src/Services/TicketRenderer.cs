using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ManagerDesktop.Models;

namespace ManagerDesktop.Services;

/// <summary>
/// Turns a <see cref="PrintTicket"/> into the bytes that reach the printer: plain text or ESC/POS.
/// </summary>
public static class TicketRenderer
{
    /// <summary>
    /// The media type decides the path: only an exact "text/plain" gives plain text, and every
    /// other value, this one included, gives ESC/POS.
    /// </summary>
    public const string MediaPlain = "text/plain";
    public const string MediaEscPos = "application/octet-stream";

    /// <summary>Characters per line on an 80 mm roll; also the fallback for an unusable width.</summary>
    public const int Columns80mm = 48;

    public const int Columns58mm = 32;

    /// <summary>
    /// Bounds are inclusive, so 16 and 96 are kept; 0, a negative or 200 falls back to 48.
    /// </summary>
    public static int NormaliseColumns(int cols) =>
        cols is >= 16 and <= 96 ? cols : Columns80mm;

    /// <summary>Characters on a line printed with width multiplied ×2.</summary>
    public static int BigWidth(int cols) => cols / 2;

    // ESC/POS
    public static readonly byte[] EscInit = { 0x1B, 0x40 };
    public static readonly byte[] EscAlignLeft = { 0x1B, 0x61, 0x00 };
    public static readonly byte[] EscAlignCentre = { 0x1B, 0x61, 0x01 };
    public static readonly byte[] EscSizeNormal = { 0x1D, 0x21, 0x00 };
    public static readonly byte[] EscSizeDouble = { 0x1D, 0x21, 0x11 };
    public static readonly byte[] EscFeed3 = { 0x1B, 0x64, 0x03 };
    public static readonly byte[] EscCut = { 0x1D, 0x56, 0x42, 0x00 };

    /// <summary>Build the bytes for <paramref name="ticket"/>: plain text when that is the media type,
    /// ESC/POS otherwise.</summary>
    public static byte[] Render(PrintTicket ticket, string mediaType, int columns)
    {
        var cols = NormaliseColumns(columns);
        var lines = Layout(ticket, cols);
        // Render never draws pictures, so lines outside ASCII go out as UTF-8 text.
        return mediaType == MediaPlain ? EmitPlain(lines, cols) : EmitEscPos(lines);
    }

    /// <summary>Like <see cref="Render"/>, but on the ESC/POS path lines that are not plain ASCII are
    /// drawn as pictures by <see cref="LinePicture"/>.</summary>
    public static byte[] RenderForPrinter(PrintTicket ticket, string mediaType, int columns)
    {
        var cols = NormaliseColumns(columns);
        var lines = Layout(ticket, cols);
        return mediaType == MediaPlain ? EmitPlain(lines, cols) : EmitEscPosForPrinter(lines, cols);
    }

    // ----- The test print ---------------------------------------------------------------------

    /// <summary>Build the printer test ticket at the given width.</summary>
    public static byte[] TestTicket(string websiteName, string transportLabel,
        string mediaType, int columns)
    {
        var cols = NormaliseColumns(columns);
        // The time comes from the machine's local clock via DateTime.Now, not from TimeZoneUtil.
        var lines = TestTicketLines(websiteName, transportLabel, DateTime.Now);
        return mediaType == MediaPlain ? EmitPlain(lines, cols) : EmitEscPosForPrinter(lines, cols);
    }

    /// <summary>A line outside plain ASCII, so the test print also exercises the picture path.</summary>
    public const string TestOtherLanguages = "Other languages: 中文 é €";

    private static List<StyledLine> TestTicketLines(string websiteName,
        string transportLabel, DateTime now) => new()
    {
        new("TEST", big: true, centre: true),
        new(websiteName, big: false, centre: true),
        new("Printer is working.", big: false, centre: true),
        new(TestOtherLanguages, big: false, centre: true),
        new($"via {transportLabel}", big: false, centre: true),
        new(now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            big: false, centre: true),
    };

    // ----- Layout -----------------------------------------------------------------------------

    /// <summary>One already-laid-out line and how to draw it; <see cref="Big"/> means double width and
    /// height.</summary>
    public readonly struct StyledLine
    {
        public StyledLine(string text, bool big, bool centre, bool amount = false)
        {
            Text = text;
            Big = big;
            Centre = centre;
            Amount = amount;
        }

        public string Text { get; }
        public bool Big { get; }
        public bool Centre { get; }
        public bool Amount { get; }
    }

    /// <summary>The ticket as lines of at most <paramref name="cols"/> columns.</summary>
    public static List<StyledLine> Layout(PrintTicket t, int cols)
    {
        var outLines = new List<StyledLine>();
        void Line(string text, bool big, bool centre) =>
            outLines.Add(new StyledLine(Printable(text), big, centre));
        void Rule() => Line(new string('-', cols), false, false);

        // The reprint banner comes first, so it is the first thing read on the docket.
        if (t.reprint)
        {
            Line("** REPRINT **", false, true);
            Line("", false, false);
        }
        Line("KITCHEN", true, true);
        // With no order number, the order id is cut to its last six characters, as in
        // ShortOrderId.
        var number = t.order_number is { } n ? $"#{n}" : ShortOrderId(t.order_id);
        Line(number, true, true);
        if (t.is_takeaway) Line("TAKEAWAY", true, true);
        // Wrapped at BigWidth because these lines print at double width. A missing destination
        // still gives one blank big line, because Wrap never returns an empty list.
        foreach (var w in Wrap((t.destination ?? "").ToUpperInvariant(), BigWidth(cols)))
            Line(w, true, true);
        // Only when a pick-up time is set.
        if (!string.IsNullOrEmpty(t.pickup_at_text))
            Line("PICK UP " + t.pickup_at_text, true, true);

        // Which restaurant the docket is for — skipped when unknown.
        if (!string.IsNullOrEmpty(t.restaurant_name))
            foreach (var rLine in Wrap(t.restaurant_name!, cols))
                Line(rLine, false, true);

        // Normal weight and never upper-cased.
        Line(PlacedAtLine(t), false, true);
        Rule();

        foreach (var item in t.items ?? new())
        {
            // Continuation lines get a two-space indent so they read as part of the same item, and
            // are wrapped again two columns narrower to leave room for it.
            var wrapped = Wrap($"{item.quantity} x {item.name}", BigWidth(cols));
            if (wrapped.Count > 1)
                wrapped = wrapped.Take(1).Concat(Wrap(string.Join(" ", wrapped.Skip(1)), BigWidth(cols) - 2)).ToList();
            for (int i = 0; i < wrapped.Count; i++)
                Line(i == 0 ? wrapped[i] : "  " + wrapped[i], true, false);
            // Notes wrap at two columns less than BigWidth to leave room for the indent. At 48
            // columns that is 22, plus the indent, which makes 24.
            foreach (var note in SplitLines(item.notes))
                foreach (var nl in Wrap("! " + note, BigWidth(cols) - 2))
                    Line("  " + nl, true, false);
            // A blank line separates one item from the next.
            Line("", false, false);
        }

        // Order-level notes — printed once after the items, never per line.
        var orderNotes = SplitLines(t.notes);
        // The rule and the heading appear only when at least one note line is left after blank
        // lines are dropped.
        if (orderNotes.Count > 0)
        {
            Rule();
            Line("ORDER NOTES", false, false);
            foreach (var note in orderNotes)
                foreach (var seg in Wrap(note, cols))
                    Line(seg, false, false);
        }

        Rule();
        return outLines;
    }

    // ----- The `placed_at_text` fallback ------------------------------------------------------

    /// <summary>The placed-at line when the portal did not send one: <c>yyyy-MM-dd HH:mm UTC</c>.</summary>
    private static string PlacedAtLine(PrintTicket t)
    {
        // A time the portal already formatted is used as it stands.
        if (!string.IsNullOrEmpty(t.placed_at_text)) return t.placed_at_text!;
        // ToUniversalTime treats a time of Unspecified kind as local.
        var utc = t.placed_at.ToUniversalTime();
        return $"{utc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} UTC";
    }

    // ----- Emit, plain ASCII ------------------------------------------------------------------

    /// <summary>Centre by the line's *printed* width — a ×2 line centres within BigWidth, not cols.</summary>
    public static byte[] EmitPlain(List<StyledLine> lines, int cols)
    {
        var buf = new StringBuilder();
        foreach (var line in lines)
        {
            var text = line.Text;
            var width = line.Big ? BigWidth(cols) : cols;
            if (line.Centre)
            {
                // Example: at 48 columns "KITCHEN" is big, so it centres in 24 columns: (24 - 7) /
                // 2 = 8 spaces. A line wider than its width gets no padding.
                var pad = (width - Columns(text)) / 2;
                if (pad > 0) text = new string(' ', pad) + text;
            }
            // Trailing spaces are dropped, so a blank line comes out as a bare newline.
            buf.Append(text.TrimEnd(' ')).Append('\n');
        }
        return Encoding.UTF8.GetBytes(buf.ToString());
    }

    // ----- Emit, ESC/POS ----------------------------------------------------------------------

    /// <summary>Emit ESC/POS framing around each line, every line as text.</summary>
    public static byte[] EmitEscPos(List<StyledLine> lines) => EmitEscPos(lines, _ => null);

    /// <summary>Emit ESC/POS, drawing every line that is not plain ASCII as a picture
    /// <paramref name="cols"/> columns wide.</summary>
    public static byte[] EmitEscPosForPrinter(List<StyledLine> lines, int cols) =>
        EmitEscPos(lines, l => IsPlainAscii(l.Text) ? null : LinePicture.Draw(l, cols));

    /// <summary>Shared emitting loop: <paramref name="picture"/> replaces the text of a line with
    /// pre-rendered raster bytes — null keeps the text path. Size and alignment change only when the
    /// next line needs them.</summary>
    public static byte[] EmitEscPos(List<StyledLine> lines, Func<StyledLine, byte[]?> picture)
    {
        var ticket = new List<byte>();
        ticket.AddRange(EscInit);
        // These track what the printer is already set to, since EscInit, so a command is sent only
        // when a line needs a change.
        var big = false;
        var centred = false;
        foreach (var line in lines)
        {
            if (line.Centre != centred)
            {
                ticket.AddRange(line.Centre ? EscAlignCentre : EscAlignLeft);
                centred = line.Centre;
            }
            if (line.Big != big)
            {
                ticket.AddRange(line.Big ? EscSizeDouble : EscSizeNormal);
                big = line.Big;
            }
            // Alignment and size are still set before a picture, and the picture bytes replace
            // both the text and its line feed.
            var rendered = picture(line);
            if (rendered is not null)
            {
                ticket.AddRange(rendered);
            }
            else
            {
                ticket.AddRange(Encoding.UTF8.GetBytes(line.Text));
                ticket.Add(0x0A);
            }
        }
        // Size and alignment go back to normal and left before the feed and cut, so the job ends
        // with the printer at its defaults.
        if (big) ticket.AddRange(EscSizeNormal);
        if (centred) ticket.AddRange(EscAlignLeft);
        ticket.AddRange(EscFeed3);
        ticket.AddRange(EscCut);
        return ticket.ToArray();
    }

    // ----- Shared helpers ---------------------------------------------------------------------

    /// <summary>The last six characters of an order id, or the whole id when it is shorter.</summary>
    private static string ShortOrderId(string? id)
    {
        id ??= "";
        // Example: "abcdef123456" gives "123456" and "abc" stays "abc". A null id gives "".
        return id.Length <= 6 ? id : id[^6..];
    }

    /// <summary>Splits into lines, each made printable and trimmed; empty lines drop.</summary>
    private static List<string> SplitLines(string? s)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(s)) return lines;
        // CRLF is folded first so that splitting on LF leaves no stray CR.
        foreach (var raw in s!.Replace("\r\n", "\n").Split('\n'))
        {
            var line = Printable(raw).Trim();
            if (line.Length > 0) lines.Add(line);
        }
        return lines;
    }

    /// <summary>Control characters dropped; tab, line breaks, vertical tab and form feed become a
    /// space.</summary>
    public static string Printable(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder? b = null;
        for (int i = 0; i < s!.Length; i++)
        {
            char c = s[i];
            // Only the C0 controls and DEL are handled here; everything from 128 up is kept. No
            // builder is made until the first control, so a clean string comes back unchanged.
            if (c >= 32 && c != 127) { b?.Append(c); continue; }
            // The builder starts with the clean prefix before position i.
            b ??= new StringBuilder(s, 0, i, s.Length);
            if (c is '\t' or '\n' or '\v' or '\f' or '\r') b.Append(' ');
        }
        return b?.ToString() ?? s;
    }

    /// <summary>Hard-wrap a logical line into lines of at most <paramref name="width"/> PRINTED columns at
    /// word boundaries; a single word wider than the line is cut between text elements, so a cut never
    /// lands inside one — see <see cref="Columns"/>.</summary>
    public static List<string> Wrap(string? s, int width)
    {
        // A width of 0 or less is treated as 1, so every element still gets a line of its own.
        width = Math.Max(1, width);
        s = Printable(s).Trim();
        // An empty input gives one empty line, not none, so the caller still prints a line.
        if (s.Length == 0) return new() { "" };

        var outLines = new List<string>();
        var cur = new List<string>();
        int curCols = 0;

        void Flush()
        {
            if (cur.Count > 0) { outLines.Add(string.Concat(cur)); cur = new(); curCols = 0; }
        }

        // An empty separator array splits on any whitespace, and RemoveEmptyEntries drops the runs
        // between spaces.
        foreach (var word in s.Split(new char[0], StringSplitOptions.RemoveEmptyEntries))
        {
            var elements = Elements(word);
            var cols = elements.Sum(ElementColumns);
            if (cols > width)
            {
                // The partial line is flushed first so the long word starts on a line of its own.
                Flush();
                var chunk = new List<string>();
                int chunkCols = 0;
                foreach (var e in elements)
                {
                    int eCols = ElementColumns(e);
                    if (chunk.Count > 0 && chunkCols + eCols > width)
                    {
                        outLines.Add(string.Concat(chunk));
                        chunk = new();
                        chunkCols = 0;
                    }
                    chunk.Add(e);
                    chunkCols += eCols;
                }
                // The last chunk stays open so the next word can join it. Example at width 4:
                // "abcdefghij" gives "abcd", "efgh", with "ij" still open.
                cur = chunk;
                curCols = chunkCols;
                continue;
            }
            if (cur.Count == 0) { cur = elements; curCols = cols; }
            else if (curCols + 1 + cols <= width) { cur.Add(" "); cur.AddRange(elements); curCols += 1 + cols; }
            else { Flush(); cur = elements; curCols = cols; }
        }
        Flush();
        return outLines.Count > 0 ? outLines : new() { "" };
    }

    // ----- Which path carries a line ----------------------------------------------------------

    /// <summary>True when every character is printable ASCII; <see cref="EmitEscPosForPrinter"/> sends
    /// such lines as text and draws the rest with <see cref="LinePicture"/>.</summary>
    public static bool IsPlainAscii(string? s)
    {
        // Null and empty count as plain ASCII, so they take the text path.
        var t = s ?? "";
        foreach (var c in t)
            if (c is < (char)32 or > (char)126)
                return false;
        return true;
    }

    /// <summary>Splits <paramref name="s"/> into its text elements, joining an element onto the one
    /// before it where <see cref="IndicConjunct"/> says they join, so a wrap or a cut never separates
    /// them.</summary>
    internal static List<string> Elements(string s)
    {
        var result = new List<string>();
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (enumerator.MoveNext())
        {
            var e = (string)enumerator.Current;
            if (result.Count > 0 && IndicConjunct.Joins(result[^1], e))
                result[^1] += e;
            else
                result.Add(e);
        }
        return result;
    }

    /// <summary>Printed columns of <paramref name="s"/>: wide (CJK) text elements count 2, all others 1.</summary>
    public static int Columns(string s) => Elements(s ?? "").Sum(ElementColumns);

    /// <summary>The column width of one text element — the same sum <see cref="Columns"/> uses.</summary>
    internal static int ElementColumns(string element)
    {
        // Only the first scalar of the element decides its width; marks that follow it add
        // nothing. Example: "中文" counts 4 and "é" counts 1.
        System.Text.Rune.DecodeFromUtf16(element, out var rune, out _);
        return IsWide(rune.Value) ? 2 : 1;
    }

    private static bool IsWide(int cp) =>
        cp is >= 0x1100 and <= 0x115F // Hangul Jamo
           or >= 0x2E80 and <= 0x303E // CJK radicals … symbols and punctuation
           or >= 0x3041 and <= 0x33FF // kana, CJK compatibility
           or >= 0x3400 and <= 0x4DBF // CJK ext A
           or >= 0x4E00 and <= 0xA4CF // CJK unified … Yi
           or >= 0xA960 and <= 0xA97F // Hangul Jamo ext A
           or >= 0xAC00 and <= 0xD7A3 // Hangul syllables
           or >= 0xF900 and <= 0xFAFF // CJK compatibility ideographs
           or >= 0xFE10 and <= 0xFE19 // vertical forms
           or >= 0xFE30 and <= 0xFE6F // CJK compatibility forms
           or >= 0xFF00 and <= 0xFF60 // fullwidth forms
           or >= 0xFFE0 and <= 0xFFE6 // fullwidth signs
           or >= 0x20000 and <= 0x3FFFD; // CJK ext B–I
}
