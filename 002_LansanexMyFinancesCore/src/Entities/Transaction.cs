/*
 * A dated transaction made of lines, optionally tied to a payee, to an installment plan and
 * installment number, to a billing cycle or to a purchase.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class Transaction : TenantEntity
{
    public DateTime Date { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public Guid? PayeeId { get; set; }
    public Guid? InstallmentPlanId { get; set; }
    /// <summary>
    /// Navigation to the plan named by InstallmentPlanId.
    /// </summary>
    public InstallmentPlan? InstallmentPlan { get; set; }
    public int? InstallmentNumber { get; set; }
    public Guid? BillingCycleId { get; set; }
    public Guid? PurchaseId { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid CreatedByUserId { get; set; }
    public List<TransactionLine> Lines { get; set; } = [];
}
