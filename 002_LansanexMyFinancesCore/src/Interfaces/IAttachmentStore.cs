namespace Lansanex.MyFinances.Core.Interfaces;

/// <summary>
/// Where an attachment's bytes live. Never an EF entity — only
/// <c>AttachmentFile</c>'s metadata row goes through EF.
/// </summary>
public interface IAttachmentStore
{
    /// <summary>
    /// Every operation is keyed by tenant as well as file id, so files stay separated per tenant.
    /// </summary>
    bool Exists(Guid tenantId, Guid fileId);

    /// <summary>
    /// Takes the whole file as one array, which AttachmentRules.MaxFileBytes bounds.
    /// </summary>
    Task SaveAsync(Guid tenantId, Guid fileId, byte[] content, CancellationToken ct);

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    Stream? OpenRead(Guid tenantId, Guid fileId);

    void Delete(Guid tenantId, Guid fileId);
}
