using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// Estado de los comprobantes de una pantalla, para todas con la misma
/// mecanica: en modo Crear la pantalla activa <see cref="Deferred"/> y se guarda al crear;
/// en modo Editar la pantalla abre <see cref="LoadAsync"/> y cada cambio se guarda al instante.
///
/// Genera "<see cref="Signature"/>", que la pantalla pone dentro de su propia firma de
/// cambios: tocar un comprobante deja la pantalla sin guardar y activa los dos botones.
///
/// Nunca mira el telefono, asi que su comportamiento se prueba sin emulador.
/// </summary>
public sealed class AttachmentsEditor
{

    private readonly AttachmentService _attachments;

    private readonly AttachmentCaptureService _capture;

    private readonly AttachmentFileCache _cache;

    private AttachmentOwnerKind _ownerKind;

    private Guid? _ownerId;

    /// <summary>
    /// Id del comprobante cuando la pantalla edita uno solo, desde el inbox.
    /// </summary>
    private Guid? _singleAttachmentId;

    private readonly HashSet<Guid> _initialLinks = [];

    private List<Attachment> _saved = [];

    private readonly List<Attachment> _toLink = [];

    private readonly List<(Guid Id, PreparedAttachment Prepared)> _new = [];

    private readonly HashSet<Guid> _toUnlink = [];

    private readonly HashSet<Guid> _toDelete = [];

    private readonly HashSet<Guid> _filesToRemove = [];

    private readonly Dictionary<Guid, byte[]> _thumbnails = [];

    public AttachmentsEditor(
        AttachmentService attachments,
        AttachmentCaptureService capture,
        AttachmentFileCache cache)
    {
        _attachments = attachments;
        _capture = capture;
        _cache = cache;
    }

    /// <summary>
    /// Un alta todavia no tiene id: sus pendientes no pueden guardarse al instante.
    /// </summary>
    public bool Deferred { get; set; }

    /// <summary>
    /// Si el editor puede desasociar. Un comprobante abierto desde el inbox solo se borra.
    /// </summary>
    public bool CanUnlink => _singleAttachmentId == null;

    /// <summary>
    /// Archivos en el orden en que se ven. Uno por archivo, no por comprobante: asi un toque
    /// en el visor sabe que abrir y el indice que mostrar.
    /// </summary>
    public IReadOnlyList<AttachmentEntry> Entries { get; private set; } = [];

    /// <summary>
    /// Comprobantes, no archivos: un comprobante de dos paginas sigue contando uno.
    /// Es lo que los totales y el guardado consideran, y no lo que hay que ver.
    /// </summary>
    public int AttachmentCount =>
        Entries.Select(e => e.AttachmentId).Distinct().Count();

    /// <summary>
    /// Una fila por comprobante: dos archivos no forman dos filas sino uno con dos paginas.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<(int Index, AttachmentEntry Entry)>> Groups =>
        Entries.Select((entry, index) => (Index: index, Entry: entry))
            .GroupBy(x => x.Entry.AttachmentId)
            .Select(g => (IReadOnlyList<(int Index, AttachmentEntry Entry)>)g.ToList())
            .ToList();

    /// <summary>
    /// Posiciones para las etiquetas "1 de 3" y "2 de 2": en que fila va un archivo y los totales.
    /// </summary>
    public (int Row, int Rows, int File) PositionOf(AttachmentEntry entry)
    {
        var rows = Entries.Select(e => e.AttachmentId).Distinct().ToList();
        // The page number comes from IndexOf, which compares entries by reference, so the entry
        // passed in must come from the current Entries.
        var file = Entries.Where(e => e.AttachmentId == entry.AttachmentId).ToList().IndexOf(entry);

        // Both positions start at 1. For example, the second page of the first of three receipts
        // gives (1, 3, 2).
        return (rows.IndexOf(entry.AttachmentId) + 1, rows.Count, file + 1);
    }

    /// <summary>
    /// Para la firma de cambios de la pantalla.
    /// </summary>
    public string Signature =>
        string.Join(';', _new.Select(n => n.Id)
            .Concat(_toLink.Select(a => a.Id).Where(id => !_initialLinks.Contains(id)))
            // An initial link no longer pending was taken out in Create mode: that is a change.
            .Concat(_initialLinks.Where(id => Deferred && _toLink.All(a => a.Id != id)))
            .Concat(_toUnlink)
            .Concat(_toDelete)
            .Concat(_filesToRemove));

    public AttachmentOwner? Owner =>
        _ownerId == null ? null : new AttachmentOwner(_ownerKind, _ownerId.Value);

    public async Task LoadAsync(AttachmentOwnerKind kind, Guid? ownerId)
    {
        _ownerKind = kind;
        _ownerId = ownerId;
        _singleAttachmentId = null;

        _saved = Owner is { } owner
            ? [.. await _attachments.GetForOwnerAsync(owner)]
            : [];

        Rebuild();
    }

    /// <summary>
    /// Modo "solo este comprobante": lo abre el detector del inbox. Sin dueno.
    /// </summary>
    public async Task LoadAttachmentAsync(Guid attachmentId)
    {
        _ownerId = null;
        _singleAttachmentId = attachmentId;
        // A single receipt opened from the inbox has no owner, so its changes are always saved at
        // once.
        Deferred = false;

        await ReloadOrRebuildAsync();
    }

    /// <summary>
    /// Un primer comprobante con el que la pantalla se abre. Cuenta como vinculo inicial:
    /// sigue en <see cref="Entries"/>, pero no hace sucia la pantalla.
    /// </summary>
    public async Task LinkInitialAsync(Attachment attachment)
    {
        // The id is added before the link, so the first Signature already leaves this receipt out.
        _initialLinks.Add(attachment.Id);

        await LinkFromInboxAsync(attachment);
    }

    /// <summary>
    /// Adelanta lo caro del alta (hash, validacion del PDF, etiqueta) mientras se escribe.
    ///
    /// Los rechazos (se supero lo reintentable, no es un archivo) salen como respuesta y no
    /// como excepcion, asi que comprobarlos antes preserva la forma del intento de guardar.
    /// </summary>
    public async Task<PreparedAttachment> PrepareAsync(IReadOnlyList<AttachmentInput> inputs)
    {
        var prepared = await _capture.PrepareAsync(inputs);

        // A duplicate already found by the capture service is returned as it is, without checking
        // the pending receipts.
        if (prepared.Duplicate is not null)
            return prepared;

        var hashes = prepared.Files.Select(f => f.Sha256).ToHashSet();

        // Ya esta entre los pendientes de esta pantalla? Cuenta como duplicado aunque
        // todavia no se haya guardado.
        if (_new.Any(n => n.Prepared.Files.Any(f => hashes.Contains(f.Sha256))))
        {
            // A pending duplicate has no saved record yet, so it is reported with Guid.Empty as
            // its id.
            prepared = prepared with
            {
                Duplicate = new DuplicateAttachment(Guid.Empty, Owner)
            };
        }

        return prepared;
    }

    public async Task AddAsync(PreparedAttachment prepared)
    {
        if (Deferred)
        {
            _new.Add((Guid.NewGuid(), prepared));
        }
        else
        {
            await _capture.SaveAsync(prepared, Owner);
        }

        await ReloadOrRebuildAsync();
    }

    public async Task LinkFromInboxAsync(Attachment attachment)
    {
        if (Deferred)
        {
            _toLink.Add(attachment);
        }
        else
        {
            await _attachments.LinkAsync(attachment.Id, Owner!.Value);
        }

        await ReloadOrRebuildAsync();
    }

    /// <summary>
    /// Desasocia el comprobante de la pantalla; sigue en el inbox. Lo que esta solo ahi se olvida.
    /// </summary>
    public async Task UnlinkAsync(AttachmentEntry entry)
    {
        if (entry.IsNew)
        {
            _new.RemoveAll(n => n.Id == entry.AttachmentId);
        }
        else if (entry.IsPendingLink)
        {
            _toLink.RemoveAll(a => a.Id == entry.AttachmentId);
        }
        else if (Deferred)
        {
            // In Create mode, receipts that are already saved stay in _saved and are only hidden
            // by Rebuild until SaveAsync unlinks them.
            _toUnlink.Add(entry.AttachmentId);
        }
        else
        {
            await _attachments.UnlinkAsync(entry.AttachmentId);
        }

        await ReloadOrRebuildAsync();
    }

    public async Task DeleteAsync(AttachmentEntry entry)
    {
        if (entry.IsNew)
        {
            _new.RemoveAll(n => n.Id == entry.AttachmentId);
        }
        else if (Deferred)
        {
            // A pending link is dropped as well as marked for deletion, so Rebuild does not show
            // it again through the pending-link loop.
            _toLink.RemoveAll(a => a.Id == entry.AttachmentId);
            _toDelete.Add(entry.AttachmentId);
        }
        else
        {
            await _attachments.DeleteAsync(entry.AttachmentId);
        }

        await ReloadOrRebuildAsync();
    }

    /// <summary>
    /// Quita una pagina; nunca la unica del comprobante.
    /// </summary>
    public async Task RemoveFileAsync(AttachmentEntry entry)
    {
        // Every receipt must keep at least one page, so removing the last page throws; the whole
        // receipt has to be deleted instead.
        if (entry.FilesInAttachment <= 1)
            throw new InvalidOperationException("Es el unico archivo del comprobante.");

        if (entry.IsNew)
        {
            var index = _new.FindIndex(n => n.Id == entry.AttachmentId);
            var prepared = _new[index].Prepared;

            // Each entry in the pending list is a tuple, so the entry is replaced with a copy that
            // has fewer files, under the same id.
            _new[index] = (entry.AttachmentId, prepared with
            {
                Files = [.. prepared.Files.Where(f => f.Id != entry.FileId)]
            });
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
    /// Guarda todo lo pendiente.
    ///
    /// <paramref name="createdOwnerId"/> es el dueno que da la pantalla al crear; solo se usa
    /// si el editor todavia no tenia uno.
    /// </summary>
    public async Task SaveAsync(Guid? createdOwnerId = null)
    {
        // A screen that was in Create mode has no owner until the record exists; an owner already
        // set by LoadAsync is never replaced by the one passed in.
        if (_ownerId == null)
            _ownerId = createdOwnerId;

        // With no owner from either source nothing is written, and every pending list is kept as
        // it was.
        if (Owner is not { } owner)
            throw new InvalidOperationException("Falta el dueno de los comprobantes.");

        // Each step leaves its pending list as soon as it succeeds; if a step throws, only what
        // is not done yet stays pending, Signature still marks the screen as unsaved, and saving
        // again does not repeat what was already stored.
        foreach (var fileId in _filesToRemove.ToList())
        {
            await _attachments.RemoveFileAsync(fileId);
            _filesToRemove.Remove(fileId);
        }

        foreach (var id in _toDelete.ToList())
        {
            await _attachments.DeleteAsync(id);
            _toDelete.Remove(id);
        }

        foreach (var id in _toUnlink.ToList())
        {
            await _attachments.UnlinkAsync(id);
            _toUnlink.Remove(id);
        }

        foreach (var attachment in _toLink.ToList())
        {
            await _attachments.LinkAsync(attachment.Id, owner);
            _toLink.Remove(attachment);
        }

        // New receipts are saved last, after removals, deletions, unlinks and links, so each step
        // acts on records that already exist before anything is added.
        foreach (var pending in _new.ToList())
        {
            await _capture.SaveAsync(pending.Prepared, owner);
            _new.Remove(pending);
        }

        // Initial links are saved now, so none of them counts as removed in Signature any more.
        _initialLinks.Clear();
    }

    /// <summary>
    /// Lo que se ve o se abre: el pendiente de guardar o el archivo en la caché local.
    /// Null si es de otro equipo y todavia no se ha bajado.
    /// </summary>
    public async Task<byte[]?> GetContentAsync(AttachmentEntry entry)
    {
        if (entry.NewContent != null)
            return entry.NewContent;

        var path = entry.Saved == null
            ? null
            : await _cache.GetContentPathAsync(entry.Saved);

        // A saved file that is not in the local cache has no path, so this returns null instead of
        // reading.
        return path == null ? null : await File.ReadAllBytesAsync(path);
    }

    /// <summary>
    /// Las miniaturas se leen al final: no retrasan la apertura de la pantalla, y cada una
    /// que llega se pinta sola.
    ///
    /// Solo las de los archivos guardados: las de los pendientes ya viajan con ellos.
    /// </summary>
    public async Task LoadThumbnailsAsync(Func<Task> onLoaded)
    {
        // The query is copied with ToList because onLoaded can lead to a Rebuild, which replaces
        // Entries during the loop.
        foreach (var entry in Entries.Where(e => e.Saved != null && !e.IsPdf && e.Thumbnail == null).ToList())
        {
            if (await _cache.GetThumbnailPathAsync(entry.Saved!) is { } path)
            {
                // The thumbnail is stored in the dictionary as well as on the entry, so Rebuild
                // can restore it when it creates new entries.
                entry.Thumbnail = _thumbnails[entry.FileId] = await File.ReadAllBytesAsync(path);

                await onLoaded();
            }
        }
    }

    private async Task ReloadOrRebuildAsync()
    {
        if (_singleAttachmentId is { } id)
        {
            var attachment = await _attachments.GetWithFilesAsync(id);

            // A receipt that no longer exists leaves the list empty instead of throwing.
            _saved = attachment == null ? [] : [attachment];
        }
        else if (!Deferred && Owner is { } owner)
        {
            _saved = [.. await _attachments.GetForOwnerAsync(owner)];
        }

        Rebuild();
    }

    private void Rebuild()
    {
        var all = new List<AttachmentEntry>();

        // Saved receipts come first, then pending links, then new receipts; the indexes in Entries
        // and Groups follow this order.
        foreach (var attachment in _saved.Where(a =>
            !_toUnlink.Contains(a.Id) && !_toDelete.Contains(a.Id)))
        {
            AddSaved(all, attachment, pendingLink: false);
        }

        foreach (var attachment in _toLink)
        {
            AddSaved(all, attachment, pendingLink: true);
        }

        foreach (var (id, prepared) in _new)
        {
            foreach (var file in prepared.Files)
            {
                all.Add(new AttachmentEntry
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

        Entries = all;
    }

    private void AddSaved(List<AttachmentEntry> entries, Attachment attachment, bool pendingLink)
    {
        // Pages marked for removal and pages deleted in the store are hidden, and both are left
        // out of FilesInAttachment as well.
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
        var local = _cache.HasLocalContent(file.Id);

        // Two flags give four states. For example, a file that has not been uploaded but is in the
        // local cache is PendingUpload.
        return file.UploadedAt == null
            ? (local ? AttachmentFileState.PendingUpload : AttachmentFileState.NotUploadedYet)
            : (local ? AttachmentFileState.Local : AttachmentFileState.Remote);
    }
}
