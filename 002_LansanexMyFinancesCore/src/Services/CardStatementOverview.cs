/*
 * Groups the cycle to pay and the current cycle with their id-keyed amounts.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Services;

public sealed record CardStatementOverview(
    BillingCycle? ToPay,
    IReadOnlyDictionary<Guid, decimal> ToPayRemaining,
    IReadOnlyDictionary<Guid, decimal> ToPayPaid,
    BillingCycle? Current,
    IReadOnlyDictionary<Guid, decimal> CurrentTotal)
{
    public BillingCycle? Relevant => ToPay ?? Current;
    /// <summary>
    /// Any positive paid value counts; zero or negative values do not.
    /// </summary>
    public bool IsPartiallyPaid => ToPay is not null && ToPayPaid.Values.Any(v => v > 0);
    public DateTime? NextRelevantDate => ToPay?.PaymentDate ?? Current?.ClosingDate;
}
