/*
 * Defines an immutable record holding one transaction's header fields, its tenant and creator, and
 * its soft-delete state.
 */
namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// Being a positional record, two instances compare equal when every field matches.
/// </summary>
public sealed record TransactionDto(
    Guid Id,
    DateTime Date,
    string Description,
    string? Notes,
    Guid? PayeeId,
    Guid? InstallmentPlanId,
    int? InstallmentNumber,
    Guid? BillingCycleId,
    Guid? PurchaseId,
    DateTime CreatedAt,
    Guid CreatedByUserId,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);
