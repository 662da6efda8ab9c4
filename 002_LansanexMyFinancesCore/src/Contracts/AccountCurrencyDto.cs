using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// Wire shape for <see cref="AccountCurrency"/>, mirrors the entity's 1:1 columns plus
/// the 4 audit fields a wire DTO needs to round-trip an entity without losing sync state.
/// </summary>
public sealed record AccountCurrencyDto(
    Guid Id,
    Guid AccountId,
    Guid CurrencyId,
    decimal OpeningBalance,
    DateTime OpeningBalanceDate,
    bool IsPrimary,
    bool IsSelectedForDisplay,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);
