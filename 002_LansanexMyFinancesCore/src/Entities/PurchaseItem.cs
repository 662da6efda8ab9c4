/*
 * One described amount of a purchase, with an optional category.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class PurchaseItem : TenantEntity
{
    public Guid PurchaseId { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public Guid? CategoryId { get; set; }
}
