/*
 * A category, optionally under a parent, with icon and color, system and active flags, a group and
 * a flag for compensating in reports.
 */
namespace Lansanex.MyFinances.Core.Entities;

public class Category : TenantEntity
{
    public string Name { get; set; } = string.Empty;
    public Guid? ParentCategoryId { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>Null for subcategories.</summary>
    public CategoryGroup? Group { get; set; }
    public bool CompensatesInReports { get; set; }
}
