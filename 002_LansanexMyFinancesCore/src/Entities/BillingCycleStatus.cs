namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// A cycle moves forward from Open to Closed to Paid.
/// </summary>
public enum BillingCycleStatus
{
    /// <summary>Still accepting transactions.</summary>
    Open,

    /// <summary>Closing date reached, no more transactions.</summary>
    Closed,

    /// <summary>Mark as paid once the balance is settled.</summary>
    Paid
}
