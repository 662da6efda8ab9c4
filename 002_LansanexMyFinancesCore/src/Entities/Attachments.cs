namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// One attachment belongs to exactly one owner, stored as a typed pair.
/// </summary>
public readonly record struct AttachmentOwner(AttachmentOwnerKind Kind, Guid Id)
{
    public static AttachmentOwner ForPurchase(Guid id) => new(AttachmentOwnerKind.Purchase, id);
    public static AttachmentOwner ForTransaction(Guid id) => new(AttachmentOwnerKind.Transaction, id);
    public static AttachmentOwner ForPaycheckReceipt(Guid id) => new(AttachmentOwnerKind.PaycheckReceipt, id);
    public static AttachmentOwner ForBillingCycle(Guid id) => new(AttachmentOwnerKind.BillingCycle, id);
}

/// <summary>
/// Values are implicit from zero, so reordering or inserting members changes the stored numbers.
/// </summary>
public enum AttachmentOwnerKind
{
    Purchase,
    Transaction,
    PaycheckReceipt,
    BillingCycle,
}
