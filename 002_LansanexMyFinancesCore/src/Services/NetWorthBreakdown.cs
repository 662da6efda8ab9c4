namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Cross-category, per-currency aggregation of the budget: what the user owns
/// (<see cref="AssetsByCurrency"/>), what they owe (<see cref="ExigibleByCurrency"/>),
/// and what has been lent out (<see cref="FinancedByCurrency"/>). Net worth is the
/// algebraic combination — assets minus debt minus loans — so a credit-card balance
/// and a lent-out receivable carry opposite signs without the caller having to track
/// them separately.
/// </summary>
/// <param name="TargetCurrencyId">The budget currency the totals below are expressed in.</param>
/// <param name="AssetsByCurrency">Native (pre-conversion) asset totals, keyed by source currency.</param>
/// <param name="ExigibleByCurrency">Native debt totals, keyed by source currency.</param>
/// <param name="FinancedByCurrency">Native loan-receivable totals, keyed by source currency.</param>
/// <param name="Assets">Sum of <see cref="AssetsByCurrency"/> converted to the budget currency. Missing rates contribute zero.</param>
/// <param name="Exigible">Sum of <see cref="ExigibleByCurrency"/> converted to the budget currency. Missing rates contribute zero.</param>
/// <param name="Financed">Sum of <see cref="FinancedByCurrency"/> converted to the budget currency. Missing rates contribute zero.</param>
/// <param name="MissingRates">Number of distinct source currencies that had no rate from the budget currency and were therefore excluded from the totals.</param>
public sealed record NetWorthBreakdown(
    Guid TargetCurrencyId,
    IReadOnlyDictionary<Guid, decimal> AssetsByCurrency,
    IReadOnlyDictionary<Guid, decimal> ExigibleByCurrency,
    IReadOnlyDictionary<Guid, decimal> FinancedByCurrency,
    decimal Assets,
    decimal Exigible,
    decimal Financed,
    int MissingRates)
{
    /// <summary><c>Assets − Exigible − Financed</c>. Negative means the budget owes more than it holds in usable funds.</summary>
    public decimal NetWorth => Assets - Exigible - Financed;

    /// <summary>Union of currencies touched across the three native dicts, mapped to their per-currency contribution.</summary>
    public IReadOnlyDictionary<Guid, decimal> NetWorthByCurrency => AssetsByCurrency.Keys
        .Union(ExigibleByCurrency.Keys)
        .Union(FinancedByCurrency.Keys)
        .ToDictionary(
            c => c,
            c => AssetsByCurrency.GetValueOrDefault(c)
               - ExigibleByCurrency.GetValueOrDefault(c)
               - FinancedByCurrency.GetValueOrDefault(c));
}
