/*
 * Carries an access and a refresh token with their own expiry times, plus the user's id, display
 * name and optional tenant details.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// Only the trailing members have defaults, so callers may leave out tenant name, memberships,
/// invitation flag and currency.
/// </summary>
public sealed record AuthResponse(
    string AccessToken,
    string RefreshToken,
    DateTime ExpiresAt,
    DateTime RefreshExpiresAt,
    Guid? TenantId,
    Guid UserId,
    string DisplayName,
    string? TenantName = null,
    IReadOnlyList<MembershipInfo>? Memberships = null,
    bool HasPendingInvitations = false,
    Guid? DefaultCurrencyId = null);
