using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// Wire shape for <see cref="AccountIdentifier"/>.
/// </summary>
public sealed record AccountIdentifierDto(
    Guid Id,
    Guid AccountCurrencyId,
    IdentifierKind Kind,
    string Value,
    string? Network,
    string? Label,
    bool IsPrimary,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);
