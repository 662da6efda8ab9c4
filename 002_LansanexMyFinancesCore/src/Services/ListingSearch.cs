using System.Globalization;
using System.Text.RegularExpressions;

namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Filtering for movement screens by free text or amount.
///
/// A query that parses as a number is both: tried as free text and matched
/// against the monetary amounts. A typed "500" thus finds movements worth 500
/// as well as the same digits in a description.
/// </summary>
public sealed class ListingSearch
{
    // Culture-aware matching that ignores case and accents: "cafe" must find
    // "Café" and "Cafetería" — an ordinal comparison is the wrong tool for
    // human text.
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;

    /// <summary>
    /// IgnoreNonSpace drops diacritics such as accents, so "é" matches "e".
    /// </summary>
    private const CompareOptions TextOptions =
        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    /// <summary>
    /// Matches only full groups of three after dots, e.g. "1.500" or "12.345.678", but not "1.50".
    /// </summary>
    private static readonly Regex ThousandsWithDots = new(@"^\d{1,3}(\.\d{3})+$", RegexOptions.Compiled);

    private readonly string _text;
    private readonly decimal? _amount;
    private readonly bool _amountHasDecimals;

    public ListingSearch(string? query)
    {
        // Whitespace-only input becomes empty, and an empty search matches every row.
        _text = query?.Trim() ?? string.Empty;
        (_amount, _amountHasDecimals) = ParseAmount(_text);
    }

    public bool IsEmpty => _text.Length == 0;

    public bool Matches(IEnumerable<string?> texts, IEnumerable<decimal> amounts)
    {
        if (IsEmpty) return true;

        // Text matches win first; the amount check is tried only when no text contains the query.
        if (texts.Any(t => t is not null
            && Compare.IndexOf(t, _text, TextOptions) >= 0))
            return true;

        return _amount is not null && amounts.Any(MatchesAmount);
    }

    private bool MatchesAmount(decimal amount)
    {
        // The sign is ignored, so "500" finds both debits and credits of 500.
        var magnitude = Math.Abs(amount);

        // An integer query is compared against the whole part of the amount
        // ("500" finds 500 and 500.75), not reinterpreted as a prefix of
        // other numbers (5000, 50088).
        if (!_amountHasDecimals)
            return decimal.Truncate(magnitude) == _amount!.Value;

        // Decimal query: matches within half a thousandth, so "12.3" also
        // finds 12.30.
        return Math.Abs(magnitude - _amount!.Value) < 0.0005m;
    }

    /// <summary>
    /// Reads the query as money: accepts "$" and spaces, so "1.500,75" and
    /// "1500.75" mean the same regardless of the UI culture. A comma is the
    /// decimal marker, with any dots then being thousands separators; without
    /// a comma, dots are thousands separators only in groups of three
    /// ("1.500"), otherwise the decimal point.
    /// </summary>
    public static (decimal? Amount, bool HasDecimals) ParseAmount(string text)
    {
        var digits = text.Replace("$", "").Replace(" ", "").Trim();
        if (digits.Length == 0) return (null, false);

        string normalized;
        // A comma always wins: "1.234,5" becomes 1234.5, and "1,500" becomes 1.5, not 1500.
        if (digits.Contains(','))
            normalized = digits.Replace(".", "").Replace(',', '.');
        else if (ThousandsWithDots.IsMatch(digits))
            normalized = digits.Replace(".", "");
        else
            normalized = digits;

        // Only a decimal point is allowed; signs, exponents and leftover separators make the query
        // text only.
        if (!decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            return (null, false);

        // "12.0" still counts as a decimal query and uses the tolerance match, not the whole-part
        // match.
        return (value, normalized.Contains('.'));
    }
}
