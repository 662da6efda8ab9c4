/*
 * Backs a report picker: a fixed table of report routes with Spanish labels, and the label for the
 * route the parent passes in.
 */
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;

namespace Lansanex.MyFinances.Maui.Pages.Reports;

public partial class ReportSelector : ComponentBase
{
    [Inject] private NavigationFlowService Flow { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    [Parameter, EditorRequired]
    public string CurrentRoute { get; set; } = "";

    private static readonly (string Route, string Label)[] Reports =
    [
        ("/reports/monthly-summary", "Resumen mensual"),
        ("/reports/expenses-by-category", "Gastos por categoria"),
        ("/reports/income-by-category", "Ingresos por categoria"),
        ("/reports/net-worth", "Evolucion de patrimonio"),
    ];

    /// <summary>
    /// With no matching route, FirstOrDefault returns a default tuple whose Label is null, so an
    /// empty CurrentRoute shows "Reportes".
    /// </summary>
    private string CurrentLabel =>
        Reports.FirstOrDefault(r => r.Route == CurrentRoute).Label ?? "Reportes";
}
