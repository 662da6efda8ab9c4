using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// Clean projection of a Payee entity, used for service returns and UI binding.
/// </summary>
public sealed record PayeeDto(
    Guid Id,
    string DisplayName,
    PayeeType Type,
    string? TaxId,
    TaxIdType? TaxIdType,
    string? Notes,
    bool IsActive,
    bool IsFavorite,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);
