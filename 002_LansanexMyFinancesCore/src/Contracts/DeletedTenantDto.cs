using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// One family space pending deletion, paired with the
/// caller's own role in it.
/// </summary>
public sealed record DeletedTenantDto(
    Guid TenantId,
    string Name,
    DateTime DeletedAt,
    int DaysRemaining,
    TenantRole Role);
