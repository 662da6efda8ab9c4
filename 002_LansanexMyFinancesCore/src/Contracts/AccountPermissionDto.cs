/*
 * Immutable value record pairing one user with one account: access level, transaction visibility,
 * whether the balance shows, an optional alias, plus tenant, update time and deletion flag.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

public sealed record AccountPermissionDto(
    Guid Id,
    Guid AccountId,
    Guid UserId,
    AccountAccessLevel Level,
    TransactionVisibility Transactions,
    bool CanSeeBalance,
    string? Alias,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);
