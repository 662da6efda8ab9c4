using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// Estado (alta y edicion de compras) y logica de los archivos adjuntos de una compra, para
/// el formulario y la grilla.
/// En <see cref="Deferred"/> no se escribe nada hasta guardar — la compra se crea en
/// la base al guardarse —; los adjuntos que no vienen del inbox son nuevos siempre, y asociar uno
/// del inbox, desasociarlo o borrarlo queda pendiente. Si no, cada accion se persiste al instante
/// contra una compra existente.
/// Un adjunto admite varios archivos (hojas), asi que la grilla los agrupa: un grupo es un adjunto
/// con sus archivos, un documento suelto un grupo de uno.
/// </summary>
public sealed class PurchaseAttachmentsEditor
{
    private readonly AttachmentService _attachments;
    private readonly AttachmentCaptureService _capture;
    private readonly AttachmentFileCache _cache;
    private Guid? _purchaseId;
    private List<Attachment> _saved = [];
    private readonly List<Attachment> _toLink = [];
    private readonly List<(Guid Id, PreparedAttachment File)> _new = [];
    private readonly HashSet<Guid> _toUnlink = [];
    private readonly HashSet<Guid> _toDelete = [];
    private readonly HashSet<Guid> _filesToRemove = [];
    private readonly Dictionary<Guid, byte[]> _thumbnails = [];

    public PurchaseAttachmentsEditor(AttachmentService attachments, AttachmentCaptureService capture,
        AttachmentFileCache cache)
    {
        _attachments = attachments;
        _capture = capture;
        _cache = cache;
    }

    /// <summary>En alta, hasta guardar la compra: nada se escribe antes.</summary>
    public bool Deferred { get; set; }

    /// <summary>Archivos de la grilla, uno por fila.</summary>
    public IReadOnlyList<AttachmentEntry> Entries { get; private set; } = [];

    /// <summary>Cantidad de adjuntos distintos en la grilla.</summary>
    public int AttachmentCount => Entries.Select(e => e.AttachmentId).Distinct().Count();

    /// <summary>
    /// Archivos de la grilla agrupados por adjunto (<see cref="AttachmentEntry.AttachmentId"/>),
    /// cada uno con su posicion en <see cref="Entries"/>.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<(int, AttachmentEntry)>> Groups => Entries
        .Select((entry, index) => (index, entry)).GroupBy(x => x.entry.AttachmentId)
            .Select(g => (IReadOnlyList<(int, AttachmentEntry)>)g.ToList()).ToList();

    /// <summary>
    /// Posicion del adjunto entre los de la grilla, cantidad de adjuntos y posicion del archivo
    /// dentro de su adjunto.
    /// </summary>
    public (int, int, int) PositionOf(AttachmentEntry entry)
    {
        // Distinct keeps first-appearance order, which matches the order of Groups.
        var attachmentIds = Entries.Select(e => e.AttachmentId).Distinct().ToList();
        var files = Entries.Where(e => e.AttachmentId == entry.AttachmentId).ToList();
        // Both positions are 1-based and follow grid order. With entries A, A, B, the second file
        // of A gives (1, 2, 2).
        return (attachmentIds.IndexOf(entry.AttachmentId) + 1, attachmentIds.Count, files.IndexOf(entry) + 1);
    }

    /// <summary>
    /// Ids de los cambios pendientes: cambia solo cuando cambia lo pendiente.
    /// </summary>
    public string Signature => string.Join(';',
        _new.Select(n => n.Id).Concat(_toLink.Select(a => a.Id))
            .Concat(_toUnlink).Concat(_toDelete).Concat(_filesToRemove));

    /// <summary>Carga los adjuntos de la compra (o vacio, en alta) para la grilla y el form.</summary>
    public async Task LoadAsync(Guid? purchaseId)
    {
        _purchaseId = purchaseId;
        // When creating a purchase there is nothing stored to load.
        _saved = purchaseId == null
            ? []
            : (await _attachments.GetForPurchaseAsync(purchaseId.Value)).ToList();
        Rebuild();
    }

    /// <summary>
    /// Prepara un adjunto nuevo; si repite un archivo de los nuevos aun no guardados,
    /// <see cref="PreparedAttachment.Duplicate" /> lo marca como duplicado.
    /// </summary>
    public async Task<PreparedAttachment> PrepareAsync(IReadOnlyList<AttachmentInput> inputs)
    {
        var prepared = await _capture.PrepareAsync(inputs);
        // A duplicate the capture service already found is returned as is. The check against
        // unsaved new attachments only runs when that one found nothing.
        if (prepared.Duplicate != null)
        {
            return prepared;
        }
        // Any single file hash shared with a new attachment is enough to flag the whole one.
        var hashes = prepared.Files.Select(f => f.Sha256).ToHashSet();
        if (!_new.Any(n => n.File.Files.Any(f => hashes.Contains(f.Sha256))))
        {
            return prepared;
        }
        // Guid.Empty marks a clash with a new attachment that is not saved yet, not with a stored
        // attachment. The purchase id is whatever is loaded, and it is null while creating a
        // purchase.
        return prepared with { Duplicate = new DuplicateAttachment(Guid.Empty, _purchaseId) };
    }

    /// <summary>Agrega un adjunto nuevo: pendiente del guardado en alta, al instante si no.</summary>
    public async Task AddAsync(PreparedAttachment prepared)
    {
        if (Deferred)
        {
            // The new attachment gets a temporary id so the grid can group its files and later
            // remove it.
            _new.Add((Guid.NewGuid(), prepared));
        }
        else
        {
            await _capture.SaveAsync(prepared, _purchaseId);
        }
        await ReloadOrRebuildAsync();
    }

    /// <summary>
    /// Asocia a la compra uno de los disponibles del inbox.
    /// </summary>
    public async Task LinkFromInboxAsync(Attachment attachment)
    {
        if (Deferred)
        {
            _toLink.Add(attachment);
        }
        else
        {
            // Outside deferred mode a purchase must already be loaded, otherwise this throws.
            await _attachments.LinkAsync(attachment.Id, _purchaseId!.Value);
        }
        await ReloadOrRebuildAsync();
    }

    /// <summary>
    /// Desasocia un adjunto de la compra; uno nuevo o uno del inbox aun no asociado solo se
    /// quita de lo pendiente.
    /// </summary>
    public async Task UnlinkAsync(AttachmentEntry entry)
    {
        if (entry.IsNew)
        {
            // A new attachment, or a pending inbox link, only leaves the pending lists. The stored
            // data was never touched.
            _new.RemoveAll(n => n.Id == entry.AttachmentId);
        }
        else if (entry.IsPendingLink)
        {
            _toLink.RemoveAll(att => att.Id == entry.AttachmentId);
        }
        else if (Deferred)
        {
            _toUnlink.Add(entry.AttachmentId);
        }
        else
        {
            await _attachments.UnlinkAsync(entry.AttachmentId);
        }
        await ReloadOrRebuildAsync();
    }

    /// <summary>Borra un adjunto de la compra, o lo abandona si aun no se guardo.</summary>
    public async Task DeleteAsync(AttachmentEntry entry)
    {
        if (entry.IsNew)
        {
            _new.RemoveAll(n => n.Id == entry.AttachmentId);
        }
        else if (Deferred)
        {
            // An inbox attachment picked in this session and then deleted leaves the pending
            // links, but its id still goes into the delete set. So saving deletes it rather than
            // just dropping the link.
            _toLink.RemoveAll(att => att.Id == entry.AttachmentId);
            _toDelete.Add(entry.AttachmentId);
        }
        else
        {
            await _attachments.DeleteAsync(entry.AttachmentId);
        }
        await ReloadOrRebuildAsync();
    }

    /// <summary>
    /// Retira un archivo de un adjunto de varios; el unico archivo no se retira: para eso esta
    /// <see cref="DeleteAsync"/>.
    /// </summary>
    public async Task RemoveFileAsync(AttachmentEntry entry)
    {
        // FilesInAttachment counts only the files still shown, with pending removals left out. So
        // removing pages one by one always stops at the last visible one.
        if (entry.FilesInAttachment <= 1)
        {
            throw new InvalidOperationException("Es el unico archivo del comprobante.");
        }
        if (entry.IsNew)
        {
            // An entry marked new always comes from the new list, so its id is found there.
            var idx = _new.FindIndex(n => n.Id == entry.AttachmentId);
            var prepared = _new[idx].File;
            _new[idx] = (entry.AttachmentId,
                prepared with { Files = prepared.Files.Where(f => f.Id != entry.FileId).ToList() });
        }
        else if (Deferred)
        {
            _filesToRemove.Add(entry.FileId);
        }
        else
        {
            await _attachments.RemoveFileAsync(entry.FileId);
        }
        await ReloadOrRebuildAsync();
    }

    /// <summary>
    /// Persiste lo pendiente contra la compra recien creada. Cada adjunto nuevo se guarda
    /// asociado a ella y los que venian del inbox quedan asociados.
    /// </summary>
    public async Task SaveAsync(Guid purchaseId)
    {
        // File removals run first, then deletes, unlinks, links and new attachments. Each step
        // leaves its set as soon as it succeeds, so an exception leaves only the work not done yet
        // in place, and saving again does not repeat what was already stored.
        foreach (var fileId in _filesToRemove.ToList())
        {
            await _attachments.RemoveFileAsync(fileId);
            _filesToRemove.Remove(fileId);
        }
        foreach (var toDelete in _toDelete.ToList())
        {
            await _attachments.DeleteAsync(toDelete);
            _toDelete.Remove(toDelete);
        }
        foreach (var unlink in _toUnlink.ToList())
        {
            await _attachments.UnlinkAsync(unlink);
            _toUnlink.Remove(unlink);
        }
        foreach (var link in _toLink.ToList())
        {
            await _attachments.LinkAsync(link.Id, purchaseId);
            _toLink.Remove(link);
        }
        foreach (var prepared in _new.ToList())
        {
            await _capture.SaveAsync(prepared.File, purchaseId);
            _new.Remove(prepared);
        }
    }

    /// <summary>Bytes de un archivo de la grilla, los de origen o desde la cache local.</summary>
    public async Task<byte[]?> GetContentAsync(AttachmentEntry entry)
    {
        if (entry.NewContent != null)
        {
            return entry.NewContent;
        }
        // A saved file's bytes come from the cache path; with no path, the result is null.
        var path = entry.Saved == null ? null : await _cache.GetContentPathAsync(entry.Saved);
        return path == null ? null : await File.ReadAllBytesAsync(path);
    }

    /// <summary>
    /// Carga las miniaturas de lo guardado; <paramref name="onLoaded" /> avisa para refrescar
    /// la grilla, que arranca sin ellas.
    /// </summary>
    public async Task LoadThumbnailsAsync(Func<Task> onLoaded)
    {
        // The list is copied first because onLoaded may cause a rebuild that replaces Entries
        // while this loop is awaiting.
        foreach (var entry in Entries.Where(e => e.Saved != null && !e.IsPdf && e.Thumbnail == null).ToList())
        {
            var path = await _cache.GetThumbnailPathAsync(entry.Saved!);
            if (path != null)
            {
                // The bytes are also kept by file id so that later rebuilds, which create new
                // entries, keep the thumbnail. The grid is refreshed after each one that loads.
                entry.Thumbnail = _thumbnails[entry.FileId] = await File.ReadAllBytesAsync(path);
                await onLoaded();
            }
        }
    }

    private async Task ReloadOrRebuildAsync()
    {
        // In deferred mode nothing has been written, so reloading would drop nothing and show
        // nothing new. The grid is rebuilt from the saved list plus the pending changes.
        if (!Deferred && _purchaseId != null)
        {
            _saved = (await _attachments.GetForPurchaseAsync(_purchaseId.Value)).ToList();
        }
        Rebuild();
    }

    private void Rebuild()
    {
        var entries = new List<AttachmentEntry>();
        // lo que sigue asociado a la compra
        foreach (var attachment in _saved.Where(a => !_toUnlink.Contains(a.Id) && !_toDelete.Contains(a.Id)))
        {
            AddSaved(entries, attachment, false);
        }
        // asociados desde el inbox, pendientes del guardado
        foreach (var attachment in _toLink)
        {
            AddSaved(entries, attachment, true);
        }
        // adjuntos nuevos
        foreach (var (id, prepared) in _new)
        {
            foreach (var file in prepared.Files)
            {
                entries.Add(new AttachmentEntry
                {
                    AttachmentId = id,
                    FileId = file.Id,
                    FileName = file.FileName,
                    ContentType = file.ContentType,
                    FilesInAttachment = prepared.Files.Count,
                    State = AttachmentFileState.New,
                    NewContent = file.Content,
                    Thumbnail = file.Thumbnail
                });
            }
        }
        Entries = entries;
    }

    private void AddSaved(List<AttachmentEntry> entries, Attachment attachment, bool pendingLink)
    {
        // Soft-deleted files and files pending removal are left out, and the rest follow their
        // Order. FilesInAttachment counts only these.
        var files = attachment.Files
            .Where(f => !f.IsDeleted && !_filesToRemove.Contains(f.Id))
            .OrderBy(f => f.Order)
            .ToList();
        foreach (var file in files)
        {
            entries.Add(new AttachmentEntry
            {
                AttachmentId = attachment.Id,
                FileId = file.Id,
                FileName = file.FileName,
                ContentType = file.ContentType,
                FilesInAttachment = files.Count,
                State = StateOf(file),
                IsPendingLink = pendingLink,
                Saved = file,
                Thumbnail = _thumbnails.GetValueOrDefault(file.Id)
            });
        }
    }

    private AttachmentFileState StateOf(AttachmentFile file)
    {
        var hasLocal = _cache.HasLocalContent(file.Id);
        // A null UploadedAt means the file is not uploaded yet. Having local content then decides
        // between pending upload and not uploaded.
        if (file.UploadedAt == null)
        {
            return hasLocal ? AttachmentFileState.PendingUpload : AttachmentFileState.NotUploadedYet;
        }
        return hasLocal ? AttachmentFileState.Local : AttachmentFileState.Remote;
    }
}
