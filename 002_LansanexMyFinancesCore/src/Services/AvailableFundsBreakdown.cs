namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Available funds expressed in <see cref="TargetCurrencyId"/>: the
/// <see cref="AvailableFundsLine"/>s that make up the total, plus the lines
/// that were kept out of it.
/// </summary>
public sealed record AvailableFundsBreakdown(
    Guid TargetCurrencyId,
    IReadOnlyList<AvailableFundsLine> Lines,
    IReadOnlyList<AvailableFundsLine> ExcludedLines)
{
    /// <summary>Sum of converted values across included lines. Missing rates contribute zero.</summary>
    public decimal Total => Lines.Sum(l => l.Converted ?? 0m);

    /// <summary>Per-currency native balance totals of the included lines.</summary>
    public IReadOnlyDictionary<Guid, decimal> ByCurrency => Lines
        .GroupBy(l => l.CurrencyId)
        .ToDictionary(g => g.Key, g => g.Sum(l => l.Balance));

    /// <summary>True when at least one source currency had no rate, so the UI can prompt.</summary>
    public bool HasMissingRates => Lines.Any(l => l.Converted is null);
}
