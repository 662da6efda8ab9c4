/*
 * Lists the synchronization states, from NeverSynced to ApiIncompatible.
 */
namespace Lansanex.MyFinances.Maui.Services;

public enum SyncState
{
    NeverSynced,
    Synced,
    Pending,
    Syncing,
    Offline,
    NetworkError,
    AuthError,
    HasConflicts,
    ApiIncompatible
}
