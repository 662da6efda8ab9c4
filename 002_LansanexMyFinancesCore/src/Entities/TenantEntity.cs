namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// Base of every synced, tenant-owned row: its id, its space, the time of its last change (which
/// sync compares) and the soft-delete flag that travels as a tombstone.
/// </summary>
public abstract class TenantEntity
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
}
