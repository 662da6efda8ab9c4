namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>A staged file the user picked, before it is turned into a PreparedAttachmentFile.</summary>
public sealed record AttachmentInput(string FileName, byte[] Content);

/// <summary>A picked attachment with its derived content metadata.</summary>
public sealed record PreparedAttachmentFile(
    Guid Id,
    string FileName,
    string ContentType,
    byte[] Content,
    string Sha256,
    byte[]? Thumbnail);
