namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// A space. It is not tenant-owned: no query filter and no owner stamping apply to it.
/// </summary>
public class Tenant
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid DefaultCurrencyId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
}
