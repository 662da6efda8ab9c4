/*
 * Immutable snapshot of one tenant invitation; ExpiresAt is nullable, so an invitation may have no
 * expiry value.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

public sealed record TenantInvitationDto(
    Guid Id,
    string Email,
    string Name,
    TenantRole Role,
    TenantInvitationStatus Status,
    DateTime CreatedAt,
    DateTime? ExpiresAt);
