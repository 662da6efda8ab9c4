namespace Lansanex.MyFinances.Core.Entities;

public class Payee : TenantEntity
{
    public string DisplayName { get; set; } = string.Empty;
    public PayeeType Type { get; set; }
    public string? TaxId { get; set; }
    public TaxIdType? TaxIdType { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsFavorite { get; set; }

    /// <summary>Filled by the screens that search payees by alias; not mapped.</summary>
    public List<PayeeAlias> Aliases { get; set; } = [];
}
