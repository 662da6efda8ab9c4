namespace Lansanex.MyFinances.Core.Interfaces;

/// <summary>A trigger that ignores changes, for contexts that never sync.</summary>
public sealed class NullSyncTrigger : ISyncTrigger
{
    public void NotifyChange(IReadOnlyCollection<Guid> changedIds)
    {
    }
}
