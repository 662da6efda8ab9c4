/*
 * Immutable record describing a purchase split into installments on a card account, with tenant,
 * update and deletion fields.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record InstallmentPlanDto(
    Guid Id,
    string Description,
    decimal TotalAmount,
    Guid CurrencyId,
    int NumberOfInstallments,
    DateTime PurchaseDate,
    Guid CardAccountId,
    Guid? PayeeId,
    string? Notes,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt
);
