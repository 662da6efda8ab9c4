/*
 * Holds the archive filter, search text, selected institution types and grouping of an institution
 * list view.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Maui.Services;

public sealed class InstitutionListViewState
{
    public bool ShowArchived { get; set; }
    public string Search { get; set; } = "";
    public HashSet<InstitutionType> ActiveTypes { get; } = new();
    public string GroupBy { get; set; } = "";
}
