/*
 * Formats decimal amounts with a currency's number of decimals and computes the smallest amount
 * that can be entered.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Maui.Services;

public static class CurrencyFormatting
{
    public static string ToCurrencyString(this decimal amount, Currency currency, bool absoluteValue = false)
    {
        var value = absoluteValue ? Math.Abs(amount) : amount;
        // The "N" format uses the current culture's group and decimal separators; with 2 decimals,
        // 1234.5 renders as "1,234.50" in an English culture.
        return value.ToString("N" + currency.DecimalPlaces);
    }

    public static string ToCurrencyString(this decimal amount, int decimalPlaces, bool absoluteValue = false)
    {
        var value = absoluteValue ? Math.Abs(amount) : amount;
        return value.ToString("N" + decimalPlaces);
    }

    /// <summary>
    /// Smallest positive step for the given precision: 2 gives 1/100 = 0.01, and 0 gives 1.
    /// </summary>
    public static decimal MinAmount(int decimalPlaces)
    {
        return 1m / Pow10(decimalPlaces);
    }

    /// <summary>
    /// Zero or negative exponents return 1. Exponents above 28 overflow decimal and throw
    /// OverflowException.
    /// </summary>
    private static decimal Pow10(int exponent)
    {
        decimal result = 1m;
        for (int i = 0; i < exponent; i++) result *= 10m;
        return result;
    }
}
