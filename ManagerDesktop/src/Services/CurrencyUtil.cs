using System;
using System.Globalization;

namespace ManagerDesktop.Services;

/// <summary>
/// Money as the operator reads and types it. The wire carries every amount as an integer in the
/// currency's smallest unit ("cents"), so a currency without a minor unit (JPY, KRW, …) sends
/// whole yen, and how many decimals a typed price has depends on the currency.
/// </summary>
public static class CurrencyUtil
{
    private static string _current = "usd";

    /// <summary>The venue's menu currency code, lower case; blank keeps the current one.</summary>
    public static string Current
    {
        get => _current;
        set { if (!string.IsNullOrWhiteSpace(value)) _current = value.Trim().ToLowerInvariant(); }
    }

    /// <summary>Currencies whose smallest unit is the whole unit, or a thousandth of it.</summary>
    private static readonly string[] ZeroDecimal =
    {
        "bif", "clp", "djf", "gnf", "jpy", "kmf", "krw", "mga", "pyg", "rwf", "ugx", "vnd", "vuv", "xaf", "xof", "xpf"
    };
    private static readonly string[] ThreeDecimal = { "bhd", "jod", "kwd", "omr", "tnd" };

    private static int Decimals(string currency)
    {
        var code = currency.Trim().ToLowerInvariant();
        return Array.IndexOf(ZeroDecimal, code) >= 0 ? 0 : Array.IndexOf(ThreeDecimal, code) >= 0 ? 3 : 2;
    }

    /// <summary>A known sign goes before the figure; any other currency shows its code after it.</summary>
    private static string Dress(string figure, string currency)
    {
        var code = currency.Trim().ToLowerInvariant();
        return code switch
        {
            "usd" or "cad" or "aud" or "nzd" or "sgd" or "hkd" or "mxn" => "$" + figure,
            "eur" => "€" + figure,
            "gbp" => "£" + figure,
            "jpy" or "cny" => "¥" + figure,
            "krw" => "₩" + figure,
            "inr" => "₹" + figure,
            _ => figure + " " + code.ToUpperInvariant(),
        };
    }

    private static decimal Unit(int decimals) => decimals switch { 0 => 1m, 3 => 1000m, _ => 100m };

    public static string FormatCents(long cents) => FormatCents(cents, Current);
    public static string FormatCents(uint cents) => FormatCents((long)cents, Current);
    public static string FormatCents(double cents) => FormatCents(cents, Current);
    public static string FormatCents(uint cents, string currency) => FormatCents((long)cents, currency);
    public static string FormatCents(double cents, string currency) =>
        FormatCents((long)Math.Round(cents, MidpointRounding.AwayFromZero), currency);

    /// <summary>
    /// Invariant digits with thousands grouping, e.g. 123450 usd → "$1,234.50", 1250 jpy → "¥1,250".
    /// A negative amount keeps its minus inside the figure; callers that want "-$5.00" pass the
    /// absolute value and add the sign.
    /// </summary>
    public static string FormatCents(long cents, string currency)
    {
        var dec = Decimals(currency);
        var major = cents / Unit(dec);
        return Dress(major.ToString("N" + dec, CultureInfo.InvariantCulture), currency);
    }

    /// <summary>
    /// A figure the local history stores as cents / 100, shown rounded to whole units of the venue's
    /// currency (the stat bars' income labels).
    /// </summary>
    public static string FormatWhole(double stored)
    {
        var cents = (decimal)Math.Round(stored * 100, MidpointRounding.AwayFromZero);
        var major = Math.Round(cents / Unit(Decimals(Current)), MidpointRounding.AwayFromZero);
        return Dress(major.ToString("N0", CultureInfo.InvariantCulture), Current);
    }

    /// <summary>A price put back into an edit box: plain digits, the currency's decimals, no sign.</summary>
    public static string TypedText(uint cents, string currency)
    {
        var dec = Decimals(currency);
        return (cents / Unit(dec)).ToString("F" + dec, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Cents for a typed price, or null when it is not a plain non-negative amount with at most the
    /// currency's decimals. "12", "12.5" and "12.50" are all 1250 in usd; a comma is taken as the
    /// decimal mark too, as many keyboards type it.
    /// </summary>
    public static long? ParseTyped(string? text, string currency)
    {
        var t = (text ?? "").Trim().Replace(',', '.');
        var dec = Decimals(currency);
        if (!decimal.TryParse(t, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var major))
            return null;
        var dot = t.IndexOf('.');
        if (dot >= 0 && t.Length - dot - 1 > dec)
            return null;
        var cents = major * Unit(dec);
        return cents > long.MaxValue ? null : (long)cents;
    }

    /// <summary>Why ParseTyped refused a text, in words for the price field.</summary>
    public static string TypedProblem(string? text, string currency)
    {
        var code = currency.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(text)) return "Price is required.";
        var dec = Decimals(currency);
        var example = TypedText(1250 * (uint)Unit(dec) / 100, currency);
        return dec == 0
            ? $"Enter the price in whole {code}, without decimals (for example {example})."
            : $"Enter the price in {code} with at most {dec} decimals (for example {example}).";
    }
}
