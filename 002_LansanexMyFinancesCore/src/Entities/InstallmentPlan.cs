/*
 * A purchase on a card account split into a number of installments, with its total, currency, date
 * and optional payee.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class InstallmentPlan : TenantEntity
{
    public string Description { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public Guid CurrencyId { get; set; }
    public int NumberOfInstallments { get; set; }
    public DateTime PurchaseDate { get; set; }
    public Guid CardAccountId { get; set; }
    public Guid? PayeeId { get; set; }
    public string? Notes { get; set; }
}
