using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// Clean projection of a PayeeAlias entity, used for service returns and UI binding.
/// </summary>
public sealed record PayeeAliasDto(
    Guid Id,
    Guid PayeeId,
    string Name,
    AliasType AliasType,
    string? Notes,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);
