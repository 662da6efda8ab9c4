/*
 * Immutable record describing one tenant member by display name, email and role.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

public sealed record TenantMemberDto(
    Guid Id,
    string DisplayName,
    string Email,
    TenantRole Role);
