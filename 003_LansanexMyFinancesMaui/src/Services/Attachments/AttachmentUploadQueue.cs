/*
 * Uploads the signed-in user's attachment files that have no upload time and whose attachment is
 * not deleted, oldest capture first, and records the upload time when the server answers 204. A
 * one-slot semaphore taken without waiting keeps runs from overlapping: a second caller returns at
 * once instead of queueing. Each call opens its own DI scope to get a database context. Before
 * every file the run checks again for internet access, the optional Wi-Fi-or-Ethernet rule and a
 * valid access token, so it can stop partway and the rest wait for a later run.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Networking;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// Uploads pending attachment files in the background.
/// Failures are silent — rows stay pending and retry on the next run.
/// </summary>
public sealed class AttachmentUploadQueue
{
    public const string UploadOnlyWifiKey = "attachments.uploadOnlyWifi";

    /// <summary>
    /// Defaults to false, so any connection with internet access is enough unless the preference is
    /// turned on.
    /// </summary>
    public static bool UploadOnlyWifi
    {
        get => AppPreferences.Get(UploadOnlyWifiKey, false);
        set => AppPreferences.Set(UploadOnlyWifiKey, value);
    }

    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly IAuthService _auth;
    private readonly AttachmentTransferClient _transfer;
    private readonly IConnectivity _connectivity;
    private readonly IServiceScopeFactory _scopes;

    public AttachmentUploadQueue(IAuthService auth, AttachmentTransferClient transfer,
        IConnectivity connectivity, IServiceScopeFactory scopes)
    {
        _auth = auth;
        _transfer = transfer;
        _connectivity = connectivity;
        _scopes = scopes;
    }

    /// <summary>Pending uploads for the signed-in user.</summary>
    public async Task<int> CountPendingAsync(CancellationToken ct = default)
    {
        // Both a tenant id and a user id must be present; when signed out the count is 0 rather
        // than an error.
        if (_auth.TenantId is not { } tenantId || _auth.UserId is not { } userId) return 0;

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        return await PendingQuery(db, userId).CountAsync(ct);
    }

    public async Task RunAsync(CancellationToken ct = default)
    {
        // A zero timeout tries the semaphore once; returning here skips the finally below, so a
        // slot this call never took is not released.
        if (!await _lock.WaitAsync(0, ct)) return; // a run is already in flight
        try
        {
            if (!CanUploadNow()) return;
            if (_auth.TenantId is not { } tenantId || _auth.UserId is not { } userId) return;

            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var pending = await PendingQuery(db, userId)
                .Select(f => new { f.Id, f.ContentType })
                .ToListAsync(ct);

            foreach (var file in pending)
            {
                if (!CanUploadNow()) return;

                var contentPath = AttachmentFileCache.ContentPath(tenantId, file.Id);
                if (!File.Exists(contentPath)) continue; // not local on this device yet

                var token = await _auth.GetValidAccessTokenAsync(ct);
                if (token is null) return;

                // The filter lets a cancellation requested by the caller propagate; a timeout or
                // failed request otherwise ends the whole run, leaving this and later files
                // pending.
                try
                {
                    var bytes = await File.ReadAllBytesAsync(contentPath, ct);
                    using var response = await _transfer.UploadAsync(file.Id, bytes,
                        file.ContentType, token, ct);
                    if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                    {
                        await MarkUploadedAsync(db, file.Id, ct);
                    }
                    // Any other status leaves the file pending.
                }
                catch (Exception ex) when ((ex is HttpRequestException
                    || ex is TaskCanceledException) && !ct.IsCancellationRequested)
                {
                    return; // network hiccup mid-batch — resume next run
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private bool CanUploadNow()
    {
        if (_connectivity.NetworkAccess != NetworkAccess.Internet) return false;
        if (!UploadOnlyWifi) return true;

        var profiles = _connectivity.ConnectionProfiles;
        // Wi-Fi-only mode also accepts Ethernet, and any other profile blocks the upload.
        return profiles.Contains(ConnectionProfile.WiFi)
            || profiles.Contains(ConnectionProfile.Ethernet);
    }

    private static IQueryable<AttachmentFile> PendingQuery(AppDbContext db, Guid userId) =>
        db.AttachmentFiles
            .Where(f => f.UploadedAt == null
                        && f.Attachment.CreatedByUserId == userId
                        && !f.Attachment.IsDeleted)
            .OrderBy(f => f.Attachment.CapturedAt)
            .ThenBy(f => f.Order);

    /// <summary>
    /// The row is matched by id with the context's global query filters turned off, and
    /// ExecuteUpdate writes straight to the database without loading or tracking the entity.
    /// </summary>
    private static Task MarkUploadedAsync(AppDbContext db, Guid fileId, CancellationToken ct) =>
        db.AttachmentFiles.IgnoreQueryFilters()
            .Where(f => f.Id == fileId)
            .ExecuteUpdateAsync(s => s.SetProperty(f => f.UploadedAt, DateTime.UtcNow), ct);
}
