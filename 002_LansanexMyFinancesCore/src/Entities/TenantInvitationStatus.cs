namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// Lifecycle of an invitation. A code can only move forward to
/// <c>Accepted</c>, <c>Rejected</c> or <c>Revoked</c>; <c>Expired</c>
/// is not stored, and is computed from the expiry date on read.
/// </summary>
public enum TenantInvitationStatus
{
    /// <summary>
    /// Expired is never persisted; it is derived on read when a Pending code is past its expiry.
    /// </summary>
    Pending = 1,
    Accepted = 2,
    Rejected = 3,
    Revoked = 4,
    Expired = 5,
}
