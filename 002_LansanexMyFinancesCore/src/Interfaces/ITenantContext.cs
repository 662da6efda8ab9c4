/*
 * Exposes the current tenant id; null means no tenant is set.
 */
namespace Lansanex.MyFinances.Core.Interfaces;

public interface ITenantContext
{
    Guid? TenantId { get; }
}
