using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

/// <summary>
/// Clean projection of a Category entity, used for service returns and UI binding.
/// </summary>
public sealed record CategoryDto(
    Guid Id,
    string Name,
    Guid? ParentCategoryId,
    string? Icon,
    string? Color,
    bool IsSystem,
    bool IsActive,
    CategoryGroup? Group,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt,
    bool? CompensatesInReports = null);
