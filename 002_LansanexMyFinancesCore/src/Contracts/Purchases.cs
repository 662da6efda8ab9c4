/*
 * Immutable records carrying purchases, their line items and paycheck receipts, each with a tenant
 * id, an update time, and a deletion flag with an optional deletion time.
 */
using System;

namespace Lansanex.MyFinances.Core.Contracts
{
    /// <summary>
    /// When CreatedAt is omitted, the optional parameter makes it default(DateTime), which is
    /// DateTime.MinValue.
    /// </summary>
    public sealed record PurchaseDto(
        Guid Id,
        string Description,
        DateTime Date,
        decimal TotalAmount,
        Guid? CurrencyId,
        Guid? PayeeId,
        string? Notes,
        Guid CreatedByUserId,
        Guid TenantId,
        DateTime UpdatedAt,
        bool IsDeleted,
        DateTime? DeletedAt,
        DateTime CreatedAt = default);

    /// <summary>
    /// Refers to its purchase only through the PurchaseId value.
    /// </summary>
    public sealed record PurchaseItemDto(
        Guid Id,
        Guid PurchaseId,
        string Description,
        decimal Amount,
        Guid? CategoryId,
        Guid TenantId,
        DateTime UpdatedAt,
        bool IsDeleted,
        DateTime? DeletedAt);

    /// <summary>
    /// CurrencyId is required here, unlike the nullable CurrencyId on PurchaseDto.
    /// </summary>
    public sealed record PaycheckReceiptDto(
        Guid Id,
        DateTime Date,
        Guid CurrencyId,
        Guid? PayeeId,
        Guid? TransactionId,
        string? Notes,
        Guid CreatedByUserId,
        Guid TenantId,
        DateTime UpdatedAt,
        bool IsDeleted,
        DateTime? DeletedAt);
}
