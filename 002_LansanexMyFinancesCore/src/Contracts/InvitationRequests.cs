/*
 * Immutable records carrying input for invitation and membership actions, plus a response pairing
 * an invitation id with its code.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

public sealed record InviteByEmailRequest(
    string Email,
    TenantRole Role = TenantRole.Member);

/// <summary>
/// Every parameter is optional: an omitted Role becomes Member, and the others become null.
/// </summary>
public sealed record GenerateCodeRequest(
    TenantRole Role = TenantRole.Member,
    int? ExpiresInDays = null,
    string? Name = null);

public sealed record UpdateMemberRoleRequest(TenantRole Role);

public sealed record AcceptInvitationRequest(string Token);

public sealed record GeneratedCodeResponse(
    Guid InvitationId,
    string Code);
