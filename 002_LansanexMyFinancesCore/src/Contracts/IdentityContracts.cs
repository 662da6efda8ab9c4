/*
 * Sealed, value-equal records carrying login credentials, a refresh token, a target tenant ID, and
 * a tenant membership with its role.
 */
using System.ComponentModel.DataAnnotations;
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

public sealed record LoginRequest(string Email, string Password);

public sealed record RefreshRequest(string RefreshToken);

public sealed record SwitchTenantRequest(Guid TenantId);

public sealed record MembershipInfo(Guid TenantId, string TenantName, TenantRole Role);
