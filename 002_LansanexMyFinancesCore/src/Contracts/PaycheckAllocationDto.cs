/*
 * Immutable record assigning an amount of a paycheck receipt to an account, with an optional
 * settled amount.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record PaycheckAllocationDto(
    Guid Id,
    Guid PaycheckReceiptId,
    Guid AccountId,
    Guid CurrencyId,
    decimal Amount,
    decimal? SettledAmount,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt
);
