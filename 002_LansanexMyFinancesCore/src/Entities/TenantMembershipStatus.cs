namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// <c>Left</c> is a voluntary departure; <c>Removed</c> is an admin
/// taking the member out. Keeping the two apart is what makes a family
/// space deletable once every former member has already walked away.
/// </summary>
public enum TenantMembershipStatus
{
    /// <summary>
    /// Removed and Left stay distinct, because deletability depends on every member having Left.
    /// </summary>
    Active = 1,
    Removed = 2,
    Left = 3,
}
