/*
 * An amount of a paycheck receipt sent to an account in a currency, with an optional settled
 * amount.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class PaycheckAllocation : TenantEntity
{
    public Guid PaycheckReceiptId { get; set; }
    public Guid AccountId { get; set; }
    public Guid CurrencyId { get; set; }
    public decimal Amount { get; set; }
    public decimal? SettledAmount { get; set; }
}
