/*
 * Describes one invitation: tenant name, inviter's name, offered role and an expiry that may be
 * absent.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

public sealed record PendingInvitationDto(Guid Id, string TenantName, string InvitedByName, TenantRole Role, DateTime? ExpiresAt);
