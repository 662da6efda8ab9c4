/*
 * Renders the dashboard alerts as one elevated panel in which errors come first, then warnings,
 * then everything else, with a divider between rows. Each row shows the alert's colored icon, its
 * text and a chevron, and a click anywhere on the row navigates to the alert's Href.
 * BuildRenderTree builds the panel and hands RenderRows to it as child content.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Shared;

public class DashboardAlerts : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    [Parameter] public IReadOnlyList<DashboardAlert> Alerts { get; set; } = Array.Empty<DashboardAlert>();

    // Each row is a plain clickable div with a pointer cursor. On Android a
    // 56px minimum height keeps every row a usable touch target; other
    // platforms add no minimum height.
    private static readonly string RowMinHeight =
        DeviceInfo.Platform == DevicePlatform.Android ? "min-height:56px;" : "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no alerts nothing is rendered, not even an empty panel.
        if (Alerts.Count == 0)
            return;

        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "mb-3");
        builder.AddComponentParameter(2, "Elevation", 1);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderRows);
        builder.CloseComponent();
    }

    private void RenderRows(RenderTreeBuilder builder)
    {
        var first = true;
        // OrderBy is a stable sort, so alerts of equal rank keep their input order; for example,
        // Info, Error, Warning, Success renders as Error, Warning, Info, Success.
        foreach (var alert in Alerts.OrderBy(a => a.Rank))
        {
            // A divider goes only before rows after the first, so n alerts produce n-1 dividers.
            if (!first)
            {
                builder.OpenComponent<MudDivider>(4);
                builder.CloseComponent();
            }
            first = false;

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "d-flex align-center px-3 py-2");
            builder.AddAttribute(7, "style", "gap:12px; cursor:pointer; " + RowMinHeight);
            // In C#, each foreach iteration has its own alert variable, so each row's lambda
            // navigates to that row's own Href.
            builder.AddAttribute(8, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo(alert.Href)));

            builder.OpenComponent<MudIcon>(9);
            builder.AddComponentParameter(10, "Icon", alert.Icon);
            builder.AddComponentParameter(11, "Color", alert.Color);
            builder.AddComponentParameter(12, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(13, "\n                ");

            builder.OpenComponent<MudText>(14);
            builder.AddComponentParameter(15, "Typo", Typo.body2);
            // min-width:0 lets long text shrink inside the flex row instead of pushing the chevron
            // out of view.
            builder.AddComponentParameter(16, "Style", "flex:1; min-width:0;");
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, alert.Text)));
            builder.CloseComponent();
            builder.AddMarkupContent(19, "\n                ");

            builder.OpenComponent<MudIcon>(20);
            builder.AddComponentParameter(21, "Icon", Icons.Material.Filled.ChevronRight);
            builder.AddComponentParameter(22, "Size", Size.Small);
            builder.AddComponentParameter(23, "Color", Color.Secondary);
            builder.CloseComponent();

            builder.CloseElement();
        }
    }
}
