using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;

namespace Lansanex.MyFinances.Maui.Pages.Reports;

/// <summary>
/// Binds the report account scope in ReportsPeriodState to a two-sided toggle: the right side means
/// AllAccessible, the left means Mine.
/// </summary>
public class AccountScopeToggle : ComponentBase
{
    [Inject]
    private ReportsPeriodState PeriodState { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Lansanex.MyFinances.Maui.Shared.SlideToggle>(0);
        __builder.AddAttribute(1, "LeftText", "Mis cuentas");
        __builder.AddAttribute(2, "RightText", "Todas");
        __builder.AddAttribute(3, "AriaLabel", "Cambiar alcance de cuentas");
        __builder.AddAttribute(4, "Right", PeriodState.AccountScope == ReportAccountScope.AllAccessible);
        __builder.AddAttribute(5, "RightChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, OnScopeChanged));
        __builder.CloseComponent();
    }

    private void OnScopeChanged(bool all)
    {
        // Writes straight to the shared state, so other report parts reading AccountScope see the
        // change.
        PeriodState.AccountScope = all ? ReportAccountScope.AllAccessible : ReportAccountScope.Mine;
    }
}
