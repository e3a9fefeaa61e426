/*
 * Tests CurrencyUtil's display, parsing and validation of amounts held as integer minor units, for
 * a two-decimal and a zero-decimal currency. CurrencyUtil.Current is process-wide, so the second
 * test restores it to usd in finally.
 */
using ManagerDesktop.Models;
using ManagerDesktop.Services;
using Xunit;

namespace ManagerDesktop.Tests;

[Collection(CoreStatics.Name)]
public class CoreMoneyTests
{
    [Fact]
    public void MoneyShowsAndParsesInTheVenuesCurrency()
    {
        CurrencyUtil.Current = "usd";
        Assert.Equal("$1,234.50", new Order { total = 123450 }.TotalDisplay);
        // Surrounding spaces are trimmed and 12.5 becomes 1250 cents; a third decimal yields null
        // instead of being rounded.
        Assert.Equal(1250, CurrencyUtil.ParseTyped(" 12.5 ", CurrencyUtil.Current));
        Assert.Equal("12.50", CurrencyUtil.TypedText(1250, "usd"));
        Assert.Null(CurrencyUtil.ParseTyped("12.345", "usd"));
        Assert.Contains("at most 2 decimals", CurrencyUtil.TypedProblem("12.345", "usd"));
    }

    [Fact]
    public void ZeroDecimalCurrencyCountsWholeUnits()
    {
        CurrencyUtil.Current = "JPY";
        try
        {
            Assert.Equal("¥1,250", new MenuItem { price = 1250 }.PriceDisplay);
            // For yen the minor unit is the whole yen, so 1250 parses to 1250 and any decimal is
            // refused.
            Assert.Equal(1250, CurrencyUtil.ParseTyped("1250", "jpy"));
            Assert.Null(CurrencyUtil.ParseTyped("12.5", "jpy"));
            Assert.Contains("without decimals", CurrencyUtil.TypedProblem("12.5", "jpy"));
            // The local history stores cents / 100; the stat label turns it back into yen.
            Assert.Equal("¥1,250", CurrencyUtil.FormatWhole(12.5));
        }
        finally
        {
            CurrencyUtil.Current = "usd";
        }
    }
}
