/*
 * An account of a space, with its institution, optional parent, owner and privacy flag, display
 * options, and optional closing and payment schedules.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class Account : TenantEntity
{
    public string Name { get; set; } = string.Empty;
    public AccountType Type { get; set; }
    public Guid InstitutionId { get; set; }
    public Guid? ParentAccountId { get; set; }
    /// <summary>
    /// True for objects created in code; rows read by EF Core get their stored value.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public BalanceDisplayMode BalanceDisplayMode { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Read through CountsTowardAvailableFunds, which returns it unchanged.
    /// </summary>
    public bool CountsTowardAvailable { get; set; }
    public bool IsFavorite { get; set; }
    public Guid OwnerId { get; set; }
    public bool IsPrivate { get; set; }
    public ClosingScheduleType? ClosingScheduleType { get; set; }
    public int? ClosingFixedDay { get; set; }
    public DayOfWeek? ClosingWeekday { get; set; }
    public int? ClosingOrdinal { get; set; }
    public PaymentScheduleType? PaymentScheduleType { get; set; }
    public int? PaymentFixedDay { get; set; }
    public DayOfWeek? PaymentWeekday { get; set; }
    public int? PaymentOrdinal { get; set; }
    public int? PaymentDaysOffset { get; set; }
    public bool TransfersOnlyWithParent { get; set; }

    /// <summary>Own-money accounts count toward the available funds.</summary>
    public bool CountsTowardAvailableFunds() => CountsTowardAvailable;
}
