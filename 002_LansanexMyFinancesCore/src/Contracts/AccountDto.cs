using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>Data transfer object representing an account.</summary>
public sealed record AccountDto(
    Guid Id,
    string Name,
    AccountType Type,
    Guid InstitutionId,
    Guid? ParentAccountId,
    bool IsActive,
    BalanceDisplayMode BalanceDisplayMode,
    string? Notes,
    DateTime CreatedAt,
    bool CountsTowardAvailable,
    bool IsFavorite,
    Guid OwnerId,
    bool IsPrivate,
    ClosingScheduleType? ClosingScheduleType,
    int? ClosingFixedDay,
    DayOfWeek? ClosingWeekday,
    int? ClosingOrdinal,
    PaymentScheduleType? PaymentScheduleType,
    int? PaymentFixedDay,
    DayOfWeek? PaymentWeekday,
    int? PaymentOrdinal,
    int? PaymentDaysOffset,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt,
    bool? TransfersOnlyWithParent = default);
