/*
 * The rate from one currency to another on a date, with the source it came from.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class ExchangeRate : TenantEntity
{
    public Guid FromCurrencyId { get; set; }
    public Guid ToCurrencyId { get; set; }
    public decimal Rate { get; set; }
    public DateTime Date { get; set; }
    public string Source { get; set; } = string.Empty;
}
