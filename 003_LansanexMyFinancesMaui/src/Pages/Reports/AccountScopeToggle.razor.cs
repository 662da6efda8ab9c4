/*
 * Drives a SlideToggle from the shared ReportsPeriodState, reading the scope on each render and
 * writing it back when the toggle flips.
 */
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lansanex.MyFinances.Maui.Pages.Reports;

/// <summary>
/// Binds the report account scope in ReportsPeriodState to a two-sided toggle: the right side means
/// AllAccessible, the left means Mine.
/// </summary>
public class AccountScopeToggle : ComponentBase
{
    [Inject]
    private ReportsPeriodState PeriodState { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SlideToggle>(0);
        builder.AddComponentParameter(1, "LeftText", "Mis cuentas");
        builder.AddComponentParameter(2, "RightText", "Todas");
        builder.AddComponentParameter(3, "AriaLabel", "Cambiar alcance de cuentas");
        builder.AddComponentParameter(4, "Right", PeriodState.AccountScope == ReportAccountScope.AllAccessible);
        builder.AddComponentParameter(5, "RightChanged", EventCallback.Factory.Create<bool>(this, OnScopeChanged));
        builder.CloseComponent();
    }

    private void OnScopeChanged(bool all)
    {
        // False selects Mine. Because the callback targets this component, it re-renders and reads
        // the new scope back into Right.
        PeriodState.AccountScope = all ? ReportAccountScope.AllAccessible : ReportAccountScope.Mine;
    }
}
