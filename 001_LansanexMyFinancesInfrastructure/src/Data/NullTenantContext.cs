namespace Lansanex.MyFinances.Infrastructure.Data;

using Lansanex.MyFinances.Core.Interfaces;

/// <summary>No space established: for contexts that only build the schema.</summary>
public sealed class NullTenantContext : ITenantContext
{
    public Guid? TenantId => null;
}
