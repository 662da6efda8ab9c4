/*
 * One currency held by an account, with its opening balance and that balance's date, and flags for
 * primary and displayed.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class AccountCurrency : TenantEntity
{
    public Guid AccountId { get; set; }
    public Guid CurrencyId { get; set; }
    public decimal OpeningBalance { get; set; }
    public DateTime OpeningBalanceDate { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsSelectedForDisplay { get; set; }
}
