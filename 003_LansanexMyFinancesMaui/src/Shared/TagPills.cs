using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lansanex.MyFinances.Maui.Shared;

/// <summary>
/// Muestra los tags de una fila como pills chicas bajo la columna principal. Cada
/// pill es un buscador: al tocarla emite <see cref="OnSelect"/> y la página filtra
/// por ese tag.
/// </summary>
public class TagPills : ComponentBase
{
    private const string TagIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><path d=\"M21.41,11.41l-8.83-8.83C12.21,2.21,11.7,2,11.17,2H4C2.9,2,2,2.9,2,4v7.17c0,0.53,0.21,1.04,0.59,1.41l8.83,8.83 c0.78,0.78,2.05,0.78,2.83,0l7.17-7.17C22.2,13.46,22.2,12.2,21.41,11.41z M12.83,20L4,11.17V4h7.17L20,12.83L12.83,20z\"/><circle cx=\"6.5\" cy=\"6.5\" r=\"1.5\"/></g></g>";

    /// <summary>
    /// Se dispara con el tag seleccionado para usarlo como buscador.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSelect { get; set; }

    /// <summary>
    /// Tags a mostrar.
    /// </summary>
    [Parameter]
    public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // With no tags nothing is rendered, not even the empty container.
        if (Tags.Count > 0)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "tag-pills");
            foreach (var tag in Tags)
            {
                var captured = tag;
                __builder.OpenElement(2, "button");
                // The button type keeps the pill from submitting an enclosing form.
                __builder.AddAttribute(3, "type", "button");
                __builder.AddAttribute(4, "class", "tag-pill");
                __builder.AddAttribute(5, "title", "Filtrar por este tag");
                // The tag is emitted exactly as displayed, for the page to use as its filter.
                __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(captured)));
                // Stopping propagation keeps a tap on the pill from also reaching click handlers
                // of the row around it.
                __builder.AddEventStopPropagationAttribute(7, "onclick", true);
                __builder.OpenComponent<global::MudBlazor.MudIcon>(8);
                __builder.AddComponentParameter(9, "Icon", TagIcon);
                __builder.AddComponentParameter(10, "Style", "font-size:14px;");
                __builder.CloseComponent();
                __builder.AddContent(11, tag);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }
}
