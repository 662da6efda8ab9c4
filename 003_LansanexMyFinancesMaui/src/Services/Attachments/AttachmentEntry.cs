using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// One file of the attachment grid: a new file not saved yet (<see cref="NewContent"/>) or a saved
/// one (<see cref="Saved"/>), with the attachment it belongs to.
/// </summary>
public sealed class AttachmentEntry
{
    public Guid AttachmentId { get; init; }
    public Guid FileId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;

    /// <summary>Files shown for the same attachment, this one included.</summary>
    public int FilesInAttachment { get; init; }

    public AttachmentFileState State { get; init; }

    /// <summary>The bytes of a new file; null for a saved one.</summary>
    public byte[]? NewContent { get; init; }

    /// <summary>An inbox attachment linked in this session, not saved yet.</summary>
    public bool IsPendingLink { get; init; }

    public AttachmentFile? Saved { get; init; }

    /// <summary>Loaded after the grid is shown, so it can be set later.</summary>
    public byte[]? Thumbnail { get; set; }

    public bool IsNew => State == AttachmentFileState.New;

    public bool IsPdf => string.Equals(ContentType, "application/pdf", StringComparison.OrdinalIgnoreCase);
}
