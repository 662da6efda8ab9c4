/*
 * A card account's billing cycle, with its closing and payment dates, current status and an
 * optional earlier status.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class BillingCycle : TenantEntity
{
    public Guid CardAccountId { get; set; }
    public DateTime ClosingDate { get; set; }
    public DateTime PaymentDate { get; set; }
    public BillingCycleStatus Status { get; set; }
    public BillingCycleStatus? PreviousStatus { get; set; }
    public string? Notes { get; set; }
}
