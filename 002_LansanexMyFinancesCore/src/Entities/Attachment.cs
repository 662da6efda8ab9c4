/*
 * A captured attachment made of ordered files; a null PurchaseId leaves it linked to no purchase.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class Attachment : TenantEntity
{
    public Guid? PurchaseId { get; set; }
    public string? Notes { get; set; }
    public DateTime CapturedAt { get; set; }
    public Guid CreatedByUserId { get; set; }
    public List<AttachmentFile> Files { get; set; } = [];
}
