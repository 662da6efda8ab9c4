/*
 * Bundles a device's changes for one tenant, with a nullable last-sync time and an optional client
 * clock reading.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record SyncRequest(
    Guid TenantId,
    Guid DeviceId,
    DateTime? LastSyncAt,
    SyncChanges Changes,
    DateTime? ClientTime = null);
