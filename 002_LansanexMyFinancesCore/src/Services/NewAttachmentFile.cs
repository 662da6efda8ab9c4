/*
 * Immutable records holding a new attachment's file metadata and a duplicate attachment reference.
 */
namespace Lansanex.MyFinances.Core.Services;

public sealed record NewAttachmentFile(Guid Id, string FileName, string ContentType, long SizeBytes, string Sha256);
public sealed record DuplicateAttachment(Guid AttachmentId, Guid? PurchaseId);
