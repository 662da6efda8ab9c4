/*
 * Holds the filter, search text and open or closed sections of a category list view.
 */
namespace Lansanex.MyFinances.Maui.Services;

public sealed class CategoryListViewState
{
    public bool ShowArchived { get; set; }
    public bool EgresosOpen { get; set; } = true;
    public bool IngresosOpen { get; set; } = true;
    public bool SistemaOpen { get; set; } = true;
    public string Search { get; set; } = string.Empty;
}
