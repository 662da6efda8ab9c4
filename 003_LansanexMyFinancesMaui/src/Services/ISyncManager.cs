/*
 * Declares the synchronization contract: the current SyncState, last sync time, device id and last
 * resolved conflicts, with events for state changes and received conflicts. A sync can be awaited
 * through TriggerSyncAsync, and local changes are reported by id. The last error, its time and the
 * last skipped entry are exposed as strings and timestamps.
 */
namespace Lansanex.MyFinances.Maui.Services;

public interface ISyncManager
{
    SyncState State { get; }
    DateTime? LastSyncAt { get; }
    Guid DeviceId { get; }
    IReadOnlyList<ResolvedSyncConflict> LastConflicts { get; }

    event EventHandler<SyncState>? StateChanged;
    event EventHandler<IReadOnlyList<ResolvedSyncConflict>>? ConflictsReceived;

    string? LastError { get; }
    DateTime? LastErrorAt { get; }
    string? LastSkipped { get; }

    Task TriggerSyncAsync(CancellationToken ct = default);
    /// <summary>
    /// Starts a sync without awaiting it.
    /// </summary>
    void ScheduleSync();
    void RecordLocalChanges(IReadOnlyCollection<Guid> ids);
    void OnAppForeground();
    void OnAppBackground();
    Task ResetLocalDataAsync(CancellationToken ct = default);
    Task<bool> FlushPendingChangesAsync(CancellationToken ct = default);
}
