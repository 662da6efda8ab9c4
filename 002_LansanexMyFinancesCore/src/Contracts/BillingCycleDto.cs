/*
 * Immutable value record for one billing cycle of a card account: closing and payment dates,
 * current and optional previous status, notes, plus tenant, update time and deletion fields.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

public sealed record BillingCycleDto(
    Guid Id,
    Guid CardAccountId,
    DateTime ClosingDate,
    DateTime PaymentDate,
    BillingCycleStatus Status,
    BillingCycleStatus? PreviousStatus,
    string? Notes,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);
