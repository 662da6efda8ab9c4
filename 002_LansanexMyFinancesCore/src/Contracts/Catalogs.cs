/*
 * Immutable records carry currency, institution and exchange-rate catalog entries, each with a
 * tenant id, an update time and soft-delete fields.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// As a sealed positional record, two instances with equal field values compare equal and share a
/// hash code.
/// </summary>
public sealed record CurrencyDto(
    Guid Id,
    string Code,
    string Name,
    string Symbol,
    bool IsCrypto,
    bool IsDefault,
    bool IsActive,
    bool IsSystem,
    int DecimalPlaces,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);

public sealed record InstitutionDto(
    Guid Id,
    string Name,
    InstitutionType Type,
    string? Color,
    string? Icon,
    bool IsActive,
    bool IsSystem,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);

/// <summary>
/// The currencies are referenced only by their Guid ids.
/// </summary>
public sealed record ExchangeRateDto(
    Guid Id,
    Guid FromCurrencyId,
    Guid ToCurrencyId,
    decimal Rate,
    DateTime Date,
    string Source,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);
