/*
 * One stored file of an attachment, with its name, content type, size, SHA-256 hash and position
 * in Order.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class AttachmentFile : TenantEntity
{
    public Guid AttachmentId { get; set; }
    public Attachment Attachment { get; set; } = null!;
    public int Order { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    /// <summary>
    /// AttachmentFileCache downloads a missing content only when this is set.
    /// </summary>
    public DateTime? UploadedAt { get; set; }
}
