/*
 * One described amount of a paycheck receipt, with an optional category.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class PaycheckItem : TenantEntity
{
    public Guid PaycheckReceiptId { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public Guid? CategoryId { get; set; }
}
