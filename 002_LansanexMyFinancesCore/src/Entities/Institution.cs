/*
 * An institution with its type, display color and icon, and active and system flags.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class Institution : TenantEntity
{
    public string Name { get; set; } = string.Empty;
    public InstitutionType Type { get; set; }
    public string? Color { get; set; }
    public string? Icon { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsSystem { get; set; }
}
