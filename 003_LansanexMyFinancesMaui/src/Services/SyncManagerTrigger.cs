/*
 * Implements ISyncTrigger by first recording the changed ids with the sync manager and then
 * scheduling a sync.
 */
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Maui.Services;

public sealed class SyncManagerTrigger(ISyncManager syncManager) : ISyncTrigger
{
    public void NotifyChange(IReadOnlyCollection<Guid> changedIds)
    {
        syncManager.RecordLocalChanges(changedIds);
        syncManager.ScheduleSync();
    }
}
