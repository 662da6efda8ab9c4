/*
 * Positional record that pairs a server timestamp with a SyncChanges set and a list of
 * SyncConflict entries.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record SyncResponse(
    DateTime ServerTime,
    SyncChanges Changes,
    List<SyncConflict> Conflicts
);
