/*
 * Runs asynchronous setup for one tenant by id, with optional cancellation.
 */
namespace Lansanex.MyFinances.Core.Interfaces;

public interface ITenantInitializer
{
    Task InitializeAsync(Guid tenantId, CancellationToken ct = default);
}
