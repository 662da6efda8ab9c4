using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// The attachment files kept on this device: contents and thumbnails per space, under
/// <see cref="AppDataPaths.DataDirectory"/>/attachments/{tenantId}/. A content that was uploaded from
/// another device is downloaded the first time it is asked for.
/// </summary>
public sealed class AttachmentFileCache
{
    /// <summary>A file this recent is kept by cleanup even without its row: its row may not be saved yet.</summary>
    private static readonly TimeSpan CleanupGrace = TimeSpan.FromHours(1);

    private readonly IAuthService _auth;
    private readonly AttachmentTransferClient _transfer;
    private readonly IImageProcessor _images;
    private readonly IServiceScopeFactory _scopes;

    public AttachmentFileCache(IAuthService auth, AttachmentTransferClient transfer, IImageProcessor images,
        IServiceScopeFactory scopes)
    {
        _auth = auth;
        _transfer = transfer;
        _images = images;
        _scopes = scopes;
    }

    private static string TenantDirectory(Guid tenantId)
        => Path.Combine(AppDataPaths.DataDirectory, "attachments", tenantId.ToString("D"));

    public static string ContentPath(Guid tenantId, Guid fileId)
        => Path.Combine(TenantDirectory(tenantId), fileId.ToString("D"));

    private static string ThumbnailPath(Guid tenantId, Guid fileId) => ContentPath(tenantId, fileId) + ".thumb.jpg";

    public static Task WriteContentAsync(Guid tenantId, Guid fileId, byte[] content, CancellationToken ct)
        => WriteAsync(ContentPath(tenantId, fileId), content, ct);

    public static Task WriteThumbnailAsync(Guid tenantId, Guid fileId, byte[] thumb, CancellationToken ct)
        => WriteAsync(ThumbnailPath(tenantId, fileId), thumb, ct);

    /// <summary>Written beside and then moved, so a reader never sees half a file.</summary>
    private static async Task WriteAsync(string path, byte[] bytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, bytes, ct);
        File.Move(temp, path, overwrite: true);
    }

    public bool HasLocalContent(Guid fileId)
        => _auth.TenantId is { } tenantId && File.Exists(ContentPath(tenantId, fileId));

    /// <summary>The local content, downloaded first when it is uploaded but not here; null when it can't be had.</summary>
    public async Task<string?> GetContentPathAsync(AttachmentFile file)
    {
        var path = ContentPath(file.TenantId, file.Id);
        if (File.Exists(path)) return path;
        if (file.UploadedAt is null) return null;

        try
        {
            var token = await _auth.GetValidAccessTokenAsync();
            if (token is null) return null;
            using var response = await _transfer.DownloadAsync(file.Id, token, CancellationToken.None);
            if (!response.IsSuccessStatusCode) return null;
            await WriteContentAsync(file.TenantId, file.Id, await response.Content.ReadAsByteArrayAsync(), CancellationToken.None);
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null; // sin red: se reintenta la proxima vez que se pida
        }
    }

    /// <summary>The thumbnail, made from the content when missing (remote files have none); null for a PDF or an unreadable image.</summary>
    public async Task<string?> GetThumbnailPathAsync(AttachmentFile file)
    {
        var path = ThumbnailPath(file.TenantId, file.Id);
        if (File.Exists(path)) return path;
        if (string.Equals(file.ContentType, "application/pdf", StringComparison.OrdinalIgnoreCase)) return null;
        if (await GetContentPathAsync(file) is not { } contentPath) return null;

        try
        {
            var thumb = await _images.ProcessAsync(await File.ReadAllBytesAsync(contentPath),
                ImageProcessing.ThumbnailSide, ImageProcessing.ThumbnailQuality);
            await WriteThumbnailAsync(file.TenantId, file.Id, thumb.Content, CancellationToken.None);
            return path;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Deletes the current space's files whose row is gone or deleted.</summary>
    public async Task CleanupAsync()
    {
        if (_auth.TenantId is not { } tenantId) return;
        var folder = new DirectoryInfo(TenantDirectory(tenantId));
        if (!folder.Exists) return;

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var live = (await db.AttachmentFiles.Select(f => f.Id).ToListAsync()).ToHashSet();

        foreach (var file in folder.EnumerateFiles())
        {
            if (DateTime.UtcNow - file.LastWriteTimeUtc < CleanupGrace) continue;
            // "{id}", "{id}.thumb.jpg" and leftover "{id}.tmp" all start with the file id.
            if (Guid.TryParse(file.Name.Split('.')[0], out var id) && live.Contains(id)) continue;
            file.Delete();
        }
    }
}
