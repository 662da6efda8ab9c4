/*
 * Immutable record for one paycheck line item, linked by PaycheckReceiptId, with an optional
 * category.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record PaycheckItemDto(
    Guid Id,
    Guid PaycheckReceiptId,
    string Description,
    decimal Amount,

    Guid? CategoryId,

    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt
);
