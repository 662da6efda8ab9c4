using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Shared;

/// <summary>
/// Muestra los tags de una fila como pills chicas bajo la columna principal. Cada
/// pill es un buscador: al tocarla emite <see cref="OnSelect"/> y la página filtra
/// por ese tag.
/// </summary>
public class TagPills : ComponentBase
{
    private const string TagIcon = Icons.Material.Outlined.Sell;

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

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no tags nothing is rendered, not even the empty container.
        if (Tags.Count > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tag-pills");
            foreach (var tag in Tags)
            {
                builder.OpenElement(2, "button");
                // The button type keeps the pill from submitting an enclosing form.
                builder.AddAttribute(3, "type", "button");
                builder.AddAttribute(4, "class", "tag-pill");
                builder.AddAttribute(5, "title", "Filtrar por este tag");
                // The tag is emitted exactly as displayed, for the page to use as its filter.
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(tag)));
                // Stopping propagation keeps a tap on the pill from also reaching click handlers
                // of the row around it.
                builder.AddEventStopPropagationAttribute(7, "onclick", true);
                builder.OpenComponent<MudIcon>(8);
                builder.AddComponentParameter(9, "Icon", TagIcon);
                builder.AddComponentParameter(10, "Style", "font-size:14px;");
                builder.CloseComponent();
                builder.AddContent(11, tag);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
