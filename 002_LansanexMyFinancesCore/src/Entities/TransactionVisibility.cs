namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// Tenant-wide knob for what a member sees beyond the accounts they
/// already have some access to. Ordered so that "does this setting
/// cover that row" is a single comparison, the same way
/// <see cref="AccountAccessLevel"/> is.
/// </summary>
public enum TransactionVisibility
{
    /// <summary>Nothing beyond personal access.</summary>
    None = 0,

    /// <summary>Only transactions created by the user themselves.</summary>
    Own = 1,

    /// <summary>Every transaction in the tenant.</summary>
    All = 2,
}
