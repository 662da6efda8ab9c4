/*
 * One line of a transaction: an amount in a currency on an account, its entry type, an optional
 * category and an optional settled amount.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class TransactionLine : TenantEntity
{
    public Guid TransactionId { get; set; }
    public Guid AccountId { get; set; }
    public Guid CurrencyId { get; set; }
    public decimal Amount { get; set; }
    public EntryType EntryType { get; set; }
    public Guid? CategoryId { get; set; }
    public string? Notes { get; set; }
    public decimal? SettledAmount { get; set; }
}
