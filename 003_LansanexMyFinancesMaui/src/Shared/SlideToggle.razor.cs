/*
 * Renders a pill-shaped toggle button whose inner highlight shows the selected side's text and
 * slides between the track's edges. A click never sets Right itself; it reports the inverted value
 * through RightChanged, so the parent must pass the new Right back for the highlight to move.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lansanex.MyFinances.Maui.Shared;

public class SlideToggle : ComponentBase
{
    /// <summary>
    /// Pixel geometry shared by the button style and HighlightStyle.
    /// </summary>
    private const int TrackWidth = 122;
    private const int HighlightWidth = 86;
    private const int Height = 32;
    private const int Padding = 3;

    [Parameter]
    [EditorRequired]
    public string LeftText { get; set; } = string.Empty;

    [Parameter]
    [EditorRequired]
    public string RightText { get; set; } = string.Empty;

    [Parameter]
    public string AriaLabel { get; set; }

    [Parameter]
    public bool Right { get; set; } = false;

    [Parameter]
    public EventCallback<bool> RightChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "aria-label", AriaLabel);
        builder.AddAttribute(3, "style", $"position:relative; width:{TrackWidth}px; height:{Height}px; border-radius:999px;\n               border:1.5px solid var(--mud-palette-lines-default);\n               background:var(--mud-palette-surface); padding:0; cursor:pointer;\n               flex-shrink:0;");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "style", HighlightStyle);
        // Only the selected side's text is shown.
        builder.AddContent(7, Right ? RightText : LeftText);
        builder.CloseElement();
        builder.CloseElement();
    }

    private string HighlightStyle =>
        $"position:absolute; top:{Padding}px; left:{(Right ? TrackWidth - HighlightWidth - Padding : Padding)}px; " +
        $"width:{HighlightWidth}px; height:{Height - Padding * 2}px; border-radius:999px; " +
        $"background:var(--mud-palette-primary); color:var(--mud-palette-primary-text); font-size:11px; font-weight:500; display:flex; align-items:center; justify-content:center; transition:left 0.2s ease;";

    /// <summary>
    /// If RightChanged has no handler, clicking changes nothing.
    /// </summary>
    private Task ToggleAsync() => RightChanged.InvokeAsync(!Right);
}
