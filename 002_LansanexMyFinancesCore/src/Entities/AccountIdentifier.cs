/*
 * An identifier of a given kind for one account currency, with an optional network and label and a
 * primary flag.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class AccountIdentifier : TenantEntity
{
    public Guid AccountCurrencyId { get; set; }
    public IdentifierKind Kind { get; set; }
    public string Value { get; set; } = string.Empty;
    public string? Network { get; set; }
    public string? Label { get; set; }
    public bool IsPrimary { get; set; }
}
