using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ManagerDesktop.Services;

/// <summary>
/// What a receipt's saved file is called, kept apart from the renderer because it is a pure
/// function. Every name says which restaurant, which table (or that it was takeaway), which
/// order and which day — so a folder of saved copies describes itself.
/// </summary>
public static class ReceiptPdf
{
    /// <summary>Stands in for the table when the order was a takeaway.</summary>
    public const string TakeawayPlace = "takeaway";

    /// <summary>
    /// receipt-{restaurantUrl}-{table}-{order}-{day}.pdf
    ///
    /// Any segment that contains nothing usable is dropped, so a missing value never leaves
    /// doubled separators. When no order number has been assigned yet, the last six
    /// characters of the order id stand in.
    /// </summary>
    public static string FileName(string restaurantUrl,
                                  string table, bool isTakeaway,
                                  int? orderNumber, string orderId, string day)
    {
        // Takeaway overrides any table value passed in.
        if (isTakeaway) table = TakeawayPlace;
        var id = orderId ?? "";
        // Invariant culture keeps the digits the same on every machine. Order number 42 → "42"; no
        // number and id "abc123def456" → "def456"; a null id gives an empty part, which is then
        // dropped.
        var order = orderNumber?.ToString(CultureInfo.InvariantCulture) ?? (id.Length <= 6 ? id : id[^6..]);

        var parts = new List<string> { "receipt" };
        foreach (var part in new[] { restaurantUrl, table, order, day })
        {
            var cleaned = Part(part);
            // Empty segments are skipped entirely: restaurant "cafe", empty table, order 7 and
            // empty day → "receipt-cafe-7.pdf".
            if (cleaned.Length > 0) parts.Add(cleaned);
        }

        return string.Join('-', parts) + ".pdf";
    }

    /// <summary>
    /// Keeps letters (any language, any accent), combining marks, digits and underscores;
    /// folds spaces and hyphens together as single separators; drops everything else.
    /// </summary>
    private static string Part(string s)
    {
        var sb = new StringBuilder();
        var pendingSeparator = false;

        // Runes let characters outside the basic plane be judged whole rather than as surrogate
        // halves. Null counts as empty.
        foreach (var rune in (s ?? "").EnumerateRunes())
        {
            // Dots, slashes and other punctuation never survive, so a part cannot add a directory
            // or a second extension.
            if (Rune.IsLetter(rune) || IsMark(rune) || Rune.IsNumber(rune) || rune.Value == '_')
            {
                // A separator is written only between kept characters, so " Table  -5 " →
                // "Table-5", with no leading, trailing or doubled hyphen.
                if (pendingSeparator && sb.Length > 0) sb.Append('-');
                pendingSeparator = false;
                sb.Append(rune.ToString());
            }
            else if (rune.Value == '-' || Rune.IsWhiteSpace(rune))
            {
                pendingSeparator = true;
            }
        }

        return sb.ToString();
    }

    // The accents that ride above and below a letter, kept so accented names stay whole.
    private static bool IsMark(Rune r)
    {
        var category = Rune.GetUnicodeCategory(r);
        return category is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark;
    }
}
