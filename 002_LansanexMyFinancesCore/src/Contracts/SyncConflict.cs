/*
 * Immutable record that names a conflicting entity by type and Guid, with its reason, details and
 * server value as strings.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record SyncConflict(
    string EntityType,
    Guid Id,
    string Reason,
    string Details,
    string ServerValue
);
