/*
 * A purchase with its date, total, optional currency and payee, creator and items. When the
 * description is blank, DisplayDescription falls back to the payee name, and to an empty string
 * when that is null.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class Purchase : TenantEntity
{
    public string Description { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public decimal TotalAmount { get; set; }
    public Guid? CurrencyId { get; set; }
    public Guid? PayeeId { get; set; }
    public string? Notes { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<PurchaseItem> Items { get; set; } = [];

    /// <summary>The description, or the payee's name when the description is blank.</summary>
    public string DisplayDescription(string? payeeName) =>
        string.IsNullOrWhiteSpace(Description) ? payeeName ?? string.Empty : Description;
}
