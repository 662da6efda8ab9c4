/*
 * Turns picked files into prepared attachment files and then stores them. PrepareAsync checks the
 * file count and converts each input: PDFs keep their bytes, and anything else is re-encoded as a
 * JPEG with a thumbnail. Each result gets a SHA-256 hash, and AttachmentService is asked for a
 * duplicate among those hashes for the current user. SaveAsync consumes that PreparedAttachment.
 * It writes each file's content and thumbnail to AttachmentFileCache under the tenant and file id,
 * then creates the record. The file ids are generated during preparation, so the cached copies and
 * the created record share them.
 */
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// Lo que tienen en comun todas las paginas con un formulario de compra: tomar archivos, achicar
/// las imagenes, revisar los duplicados y guardar el comprobante.
/// </summary>
public sealed class AttachmentCaptureService
{
    private readonly AttachmentService attachments;
    private readonly IImageProcessor imageProcessor;
    private readonly IAuthService auth;

    public AttachmentCaptureService(
        AttachmentService attachments,
        IImageProcessor imageProcessor,
        IAuthService auth)
    {
        this.attachments = attachments;
        this.imageProcessor = imageProcessor;
        this.auth = auth;
    }

    /// <summary>
    /// Deja cada entrada preparada: las imagenes ya achicadas, el PDF validado y el sello. Un
    /// archivo que no se puede leer frena todo.
    /// </summary>
    public async Task<PreparedAttachment> PrepareAsync(
        IReadOnlyList<AttachmentInput> inputs,
        CancellationToken ct = default)
    {
        // An empty list or one over the limit fails before any file is processed.
        if (inputs.Count == 0)
        {
            throw new InvalidOperationException("Elegi al menos un archivo.");
        }
        if (inputs.Count > AttachmentRules.MaxFilesPerAttachment)
        {
            throw new InvalidOperationException(
                "Un comprobante admite hasta 10 archivos.");
        }

        var files = new List<PreparedAttachmentFile>();
        foreach (var input in inputs)
        {
            // Files are prepared one after another, and the first failure throws away everything
            // prepared so far.
            files.Add(await PrepareFileAsync(input, ct));
        }

        // The session is checked only after all files are processed, so a missing user surfaces
        // after the image work.
        var userId = await RequireUserIdAsync(ct);
        var duplicate = await attachments.FindDuplicateAsync(files.Select(f => f.Sha256), userId);
        return new PreparedAttachment(files, duplicate);
    }

    /// <summary>
    /// Guarda lo preparado, detras de la compra si hay una elegida. Quedan en la cola de envio y
    /// una copia a mano por archivo, asi que se ven en los adjuntos tal cual se guardaron.
    /// </summary>
    public async Task<Attachment> SaveAsync(
        PreparedAttachment prepared,
        Guid? purchaseId,
        string? notes = null,
        CancellationToken ct = default)
    {
        var userId = await RequireUserIdAsync(ct);
        var tenantId = auth.TenantId
            ?? throw new InvalidOperationException("No hay un espacio activo.");

        foreach (var file in prepared.Files)
        {
            // The cache is written before CreateAsync, so if a write throws, no attachment record
            // is created.
            await AttachmentFileCache.WriteContentAsync(tenantId, file.Id, file.Content, ct);
            if (file.Thumbnail is not null)
            {
                await AttachmentFileCache.WriteThumbnailAsync(tenantId, file.Id, file.Thumbnail, ct);
            }
        }

        return await attachments.CreateAsync(
            purchaseId,
            notes,
            userId,
            prepared.Files.Select(f => new NewAttachmentFile(
                f.Id, f.FileName, f.ContentType, f.Content.Length, f.Sha256)).ToList());
    }

    private async Task<PreparedAttachmentFile> PrepareFileAsync(
        AttachmentInput input,
        CancellationToken ct)
    {
        var id = Guid.NewGuid();
        // The type is decided by the leading bytes, not by the name, so a PDF named "x.jpg" is
        // still kept as a PDF.
        if (input.Content.AsSpan().StartsWith(PdfSignature))
        {
            CheckSize(input.FileName, input.Content.Length);
            return new PreparedAttachmentFile(
                id, input.FileName, "application/pdf", input.Content, Hash(input.Content), null);
        }

        ProcessedImage image;
        ProcessedImage thumbnail;
        try
        {
            image = await imageProcessor.ProcessAsync(
                input.Content, ImageProcessing.MaxSide, ImageProcessing.JpegQuality, ct);
            // The thumbnail is made from the already reduced image, not from the original input.
            thumbnail = await imageProcessor.ProcessAsync(
                image.Content, ImageProcessing.ThumbnailSide,
                ImageProcessing.ThumbnailQuality, ct);
        }
        catch (NotSupportedException ex)
        {
            // Only NotSupportedException is reworded; any other exception from the processor
            // propagates unchanged.
            throw new InvalidOperationException($"\"{input.FileName}\" no es una imagen o PDF que se pueda leer. {ex.Message}", ex);
        }

        // The limit applies to the processed output, so a large photo that shrinks below it is
        // accepted.
        CheckSize(input.FileName, image.Content.Length);

        // For example, "recibo.png" becomes "recibo.jpg", matching the JPEG content type.
        var fileName = Path.GetFileNameWithoutExtension(input.FileName) + ".jpg";
        return new PreparedAttachmentFile(
            id, fileName, "image/jpeg", image.Content, Hash(image.Content), thumbnail.Content);
    }

    private static void CheckSize(string fileName, long size)
    {
        if (size > AttachmentRules.MaxFileBytes)
        {
            throw new InvalidOperationException(
                $"\"{fileName}\" supera los 10 MB.");
        }
    }

    /// <summary>
    /// This gives 64 lowercase hex characters, and identical bytes always give the same string for
    /// the duplicate lookup.
    /// </summary>
    private static string Hash(byte[] content) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content));

    private async Task<Guid> RequireUserIdAsync(CancellationToken ct)
    {
        return await auth.EnsureUserIdAsync(ct) ?? throw new InvalidOperationException("No hay una sesion activa.");
    }

    private static readonly byte[] PdfSignature = "%PDF"u8.ToArray();
}
