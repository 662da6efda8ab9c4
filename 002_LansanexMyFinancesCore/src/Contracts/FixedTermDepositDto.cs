using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// Wire shape for <see cref="FixedTermDeposit"/>.
/// </summary>
public sealed record FixedTermDepositDto(
    Guid Id,
    Guid AccountId,
    decimal Principal,
    decimal AnnualRate,
    DateTime StartDate,
    DateTime MaturityDate,
    bool IsReinvesting,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);
