namespace Lansanex.MyFinances.Core.Services;

/// <summary>What an installment plan update did with the linked purchases' payment dates. <c>[StatementPayment]</c></summary>
public enum PaymentDateSync
{
    /// <summary>The edit doesn't change any payment date, so no purchase needs to move.</summary>
    NotNeeded,

    /// <summary>Every purchase's stored <c>PaymentDate</c> still matched its computed value, so each one was moved to its new cycle's own computed date.</summary>
    Moved,

    /// <summary>At least one purchase's stored <c>PaymentDate</c> had already drifted off its computed value (a deliberate mid-cycle postponement), so no move was attempted at all — callers should warn rather than silently doing nothing.</summary>
    SkippedDiverging,

    /// <summary>A would-move target belongs to a cycle the user has manually closed or paid (<c>IsLocked</c>), so that target was passed over rather than silently undone — callers should warn. <c>[Billing]</c></summary>
    SkippedLockedCycle
}
