namespace Lansanex.MyFinances.Core.Entities;

public class PaycheckReceipt : TenantEntity
{
    public DateTime Date { get; set; }
    public Guid CurrencyId { get; set; }
    public Guid? PayeeId { get; set; }

    /// <summary>The deposit transaction; no enforced foreign key.</summary>
    public Guid? TransactionId { get; set; }
    public string? Notes { get; set; }
    public Guid CreatedByUserId { get; set; }

    /// <summary>Filled by PaycheckService when it loads the receipt; not mapped.</summary>
    public List<PaycheckItem> Items { get; set; } = [];

    /// <summary>Filled by PaycheckService when it loads the receipt; not mapped.</summary>
    public List<PaycheckAllocation> Allocations { get; set; } = [];
}
