/*
 * Manages receipts, each made of one or more ordered files, through the repositories of an
 * injected unit of work. Creation validates the file list first, then adds the receipt and its
 * files and commits them in a single SaveChangesAsync call. Link, unlink and delete load the
 * receipt through GetAsync, which throws when it is not found, and deletion sets IsDeleted and
 * DeletedAt instead of removing rows. Read methods fetch receipts and then fill their Files in one
 * batched query. Duplicate detection compares SHA-256 hashes against the user's receipts.
 */
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Comprobantes: alta con archivos, vinculo con compras y bandeja de comprobantes sin compra.
/// </summary>
public class AttachmentService
{
    private readonly IUnitOfWork _db;

    public AttachmentService(IUnitOfWork unitOfWork)
    {
        _db = unitOfWork;
    }

    /// <summary>
    /// Si alguno de los hashes ya existe entre los comprobantes del usuario, devuelve el comprobante
    /// mas reciente que lo contiene (duplicado exacto).
    /// </summary>
    public async Task<DuplicateAttachment?> FindDuplicateAsync(
        IEnumerable<string> sha256s, Guid userId)
    {
        // Turning the input into a set drops repeated hashes before the query, and an empty input
        // returns null without touching the database.
        var hashes = sha256s.ToHashSet();
        if (hashes.Count == 0)
        {
            return null;
        }

        // This lookup is not limited to the user; ownership is checked on the receipts in the next
        // query.
        var files = await _db.AttachmentFiles.FindAsync(f => hashes.Contains(f.Sha256));
        var attachmentIds = files.Select(f => f.AttachmentId).ToHashSet();
        if (attachmentIds.Count == 0)
        {
            return null;
        }

        // If attachment A (older) and attachment B (newer) both hold a matching hash, ordering by
        // CapturedAt descending returns B.
        var match = (await _db.Attachments.FindAsync(a =>
                attachmentIds.Contains(a.Id) && a.CreatedByUserId == userId))
            .OrderByDescending(a => a.CapturedAt)
            .FirstOrDefault();

        return match == null ? null : new DuplicateAttachment(match.Id, match.PurchaseId);
    }

    public async Task<Attachment> CreateAsync(
        Guid? purchaseId, string? notes, Guid userId, IReadOnlyList<NewAttachmentFile> files)
    {
        // Validation runs before anything is added, so invalid input leaves the unit of work
        // untouched.
        Validate(files);

        var attachment = new Attachment
        {
            PurchaseId = purchaseId,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedByUserId = userId,
            CapturedAt = DateTime.UtcNow
        };

        await _db.Attachments.AddAsync(attachment);

        // Pages are numbered from 1 in the order they are given, so three files get Order 1, 2 and
        // 3. WithFilesAsync later sorts by this value.
        var order = 1;
        foreach (var f in files)
        {
            var entity = new AttachmentFile
            {
                Id = f.Id,
                AttachmentId = attachment.Id,
                Order = order++,
                FileName = f.FileName,
                ContentType = f.ContentType,
                SizeBytes = f.SizeBytes,
                Sha256 = f.Sha256
            };
            await _db.AttachmentFiles.AddAsync(entity);
            // The files are also added to the receipt's own collection, so the returned receipt
            // already carries its files without a reload.
            attachment.Files.Add(entity);
        }

        // A single save commits the receipt and all of its files together.
        await _db.SaveChangesAsync();
        return attachment;
    }

    public async Task LinkAsync(Guid attachmentId, Guid purchaseId)
    {
        var attachment = await GetAsync(attachmentId);
        attachment.PurchaseId = purchaseId;
        _db.Attachments.Update(attachment);
        await _db.SaveChangesAsync();
    }

    public async Task UnlinkAsync(Guid attachmentId)
    {
        var attachment = await GetAsync(attachmentId);
        attachment.PurchaseId = null;
        _db.Attachments.Update(attachment);
        await _db.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid attachmentId)
    {
        var attachment = await GetAsync(attachmentId);
        // One timestamp is shared, so the receipt and its files record the same DeletedAt.
        var now = DateTime.UtcNow;

        foreach (var file in await _db.AttachmentFiles.FindAsync(f => f.AttachmentId == attachmentId))
        {
            file.IsDeleted = true;
            file.DeletedAt = now;
            _db.AttachmentFiles.Update(file);
        }

        attachment.IsDeleted = true;
        attachment.DeletedAt = now;
        _db.Attachments.Update(attachment);
        await _db.SaveChangesAsync();
    }

    /// <summary>Quita una sola pagina. No permite quitar la ultima:
    /// para eso hay que borrar el comprobante.</summary>
    public async Task RemoveFileAsync(Guid fileId)
    {
        var file = await _db.AttachmentFiles.GetByIdAsync(fileId)
                   ?? throw new InvalidOperationException("Archivo no encontrado.");

        // The count is taken before this file is marked, so a value of 1 means the file is the
        // receipt's last page.
        var remaining = await _db.AttachmentFiles.CountAsync(f => f.AttachmentId == file.AttachmentId);
        if (remaining <= 1)
        {
            throw new InvalidOperationException("Es el unico archivo del comprobante: borra el comprobante.");
        }

        file.IsDeleted = true;
        file.DeletedAt = DateTime.UtcNow;
        _db.AttachmentFiles.Update(file);
        await _db.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<Attachment>> GetForPurchaseAsync(Guid purchaseId)
    {
        var attachments = await _db.Attachments.FindAsync(a => a.PurchaseId == purchaseId);
        return await WithFilesAsync(attachments);
    }

    /// <summary>Comprobantes del usuario sin compra asociada.</summary>
    public async Task<IReadOnlyList<Attachment>> GetInboxAsync(Guid userId)
    {
        var attachments = await _db.Attachments.FindAsync(a =>
            a.PurchaseId == null && a.CreatedByUserId == userId);
        return await WithFilesAsync(attachments);
    }

    /// <summary>El repositorio no trae Includes: los archivos se cargan de a un query por lote.</summary>
    private async Task<IReadOnlyList<Attachment>> WithFilesAsync(IEnumerable<Attachment> attachments)
    {
        // Receipts are sorted newest first before their files are attached.
        var list = attachments.OrderByDescending(a => a.CapturedAt).ToList();
        var ids = list.Select(a => a.Id).ToHashSet();

        // A single query fetches the files for every receipt in the list rather than one query per
        // receipt.
        var files = await _db.AttachmentFiles.FindAsync(f => ids.Contains(f.AttachmentId));
        var byAttachment = files.GroupBy(f => f.AttachmentId)
            .ToDictionary(g => g.Key, g => g.OrderBy(f => f.Order).ToList());

        foreach (var attachment in list)
        {
            // A receipt with no matching files gets an empty list instead of null.
            attachment.Files = byAttachment.GetValueOrDefault(attachment.Id) ?? [];
        }

        return list;
    }

    private async Task<Attachment> GetAsync(Guid attachmentId)
        => await _db.Attachments.GetByIdAsync(attachmentId)
           ?? throw new InvalidOperationException("Comprobante no encontrado.");

    private static void Validate(IReadOnlyList<NewAttachmentFile> files)
    {
        // The count checks run before any per-file check. The loop then throws on the first file
        // that fails, checking its content type, then its size, then its hash.
        if (files.Count == 0)
        {
            throw new InvalidOperationException("El comprobante necesita al menos un archivo.");
        }

        if (files.Count > AttachmentRules.MaxFilesPerAttachment)
        {
            throw new InvalidOperationException(
                "Un comprobante admite hasta 10 archivos.");
        }

        foreach (var f in files)
        {
            if (!AttachmentRules.IsAllowedContentType(f.ContentType))
            {
                throw new InvalidOperationException(
                    $"Tipo de archivo no admitido: {f.ContentType}.");
            }

            if (f.SizeBytes > AttachmentRules.MaxFileBytes)
            {
                throw new InvalidOperationException(
                    $"\"{f.FileName}\" supera los 10 MB.");
            }

            if (!AttachmentRules.IsValidSha256(f.Sha256))
            {
                throw new InvalidOperationException("Hash de archivo invalido.");
            }
        }
    }
}
