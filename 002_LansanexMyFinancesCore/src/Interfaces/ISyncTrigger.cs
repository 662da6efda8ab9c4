/*
 * Takes the ids that changed; returns nothing and is not awaited.
 */
namespace Lansanex.MyFinances.Core.Interfaces;

public interface ISyncTrigger
{
    void NotifyChange(IReadOnlyCollection<Guid> changedIds);
}
