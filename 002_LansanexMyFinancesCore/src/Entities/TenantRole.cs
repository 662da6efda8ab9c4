namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// What a member may do inside their own <c>TenantId</c>. Separate
/// from <see cref="AccountAccessLevel"/>: membership governs the
/// space itself, the access level governs one account inside it.
/// </summary>
public enum TenantRole
{
    /// <summary>
    /// A lower number means more rights, which is the opposite of AccountAccessLevel's ordering.
    /// </summary>
    Admin = 1,
    Member = 2,
}
