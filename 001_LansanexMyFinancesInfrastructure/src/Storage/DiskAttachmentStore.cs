namespace Lansanex.MyFinances.Infrastructure.Storage;

using Lansanex.MyFinances.Core.Interfaces;

/// <summary>
/// Implementación de IAttachmentStore. Guarda el archivo del comprobante
/// en disco por tenant — path: {RootPath}/{tenantId}/{fileId}. No toca Cloudinary.
/// </summary>
public sealed class DiskAttachmentStore : IAttachmentStore
{
    public DiskAttachmentStore(string rootPath)
    {
        RootPath = rootPath;
    }

    public string RootPath { get; }

    /// <summary>
    /// The "D" format gives hyphenated 36-character GUIDs, so a tenant's folder and file names are
    /// the same on every call.
    /// </summary>
    private string PathFor(Guid tenantId, Guid fileId)
        => Path.Combine(RootPath, tenantId.ToString("D"), fileId.ToString("D"));

    public bool Exists(Guid tenantId, Guid fileId)
        => File.Exists(PathFor(tenantId, fileId));

    public async Task SaveAsync(Guid tenantId, Guid fileId, byte[] content, CancellationToken ct)
    {
        var path = PathFor(tenantId, fileId);
        // Creates the tenant folder on first save. Calling it when the folder already exists does
        // nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Escritura atómica: archivo temporal + Move. Evita archivos a medio escribir
        // ante un corte a mitad de la subida.
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, content, ct);
        // With overwrite: true, saving the same fileId again replaces the earlier file. Both the
        // temp file and the target live in the same tenant folder.
        File.Move(temp, path, overwrite: true);
    }

    public Stream? OpenRead(Guid tenantId, Guid fileId)
    {
        var path = PathFor(tenantId, fileId);
        // Returns null when the file is missing instead of throwing. The caller owns the returned
        // stream and must dispose it.
        return File.Exists(path) ? File.OpenRead(path) : null;
    }

    public void Delete(Guid tenantId, Guid fileId)
    {
        var path = PathFor(tenantId, fileId);
        // Deleting a file that does not exist is a no-op.
        if (File.Exists(path)) File.Delete(path);
    }
}
