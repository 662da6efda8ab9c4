/*
 * Immutable records for an attachment and its files, each with a tenant, an update time and a
 * deletion flag.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record AttachmentDto(
    Guid Id,
    Guid? PurchaseId,
    string? Notes,
    DateTime CapturedAt,

    Guid CreatedByUserId,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt
);

/// <summary>
/// Files refer to their parent attachment through AttachmentId.
/// </summary>
public sealed record AttachmentFileDto(
    Guid Id,
    Guid AttachmentId,
    int Order,

    // File metadata
    string FileName,
    string ContentType,
    long SizeBytes,
    string Sha256,

    DateTime? UploadedAt,

    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt
);
