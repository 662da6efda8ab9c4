using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Shared;

/// <summary>
/// Editor de tags: muestra los tags como chips removibles y un autocomplete para
/// agregar. Sugiere los tags existentes (de gastos e ingresos) para normalizar el
/// texto libre y evitar "DEVOLVER" / "Devolver" como categorías distintas.
/// </summary>
public class TagInput : ComponentBase
{
    private const string TagIcon = Icons.Material.Outlined.Sell;

    [Inject]
    private IUnitOfWork UnitOfWork { get; set; } = default!;

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    private readonly List<string> _tags = new();
    private IReadOnlyList<string> _known = Array.Empty<string>();
    private global::MudBlazor.MudAutocomplete<string>? _input;
    private string? _pending;
    private bool _editing;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "style", "display:flex;flex-wrap:wrap;align-items:center;gap:4px;");
        foreach (var tag in _tags)
        {
            var captured = tag;
            __builder.OpenComponent<global::MudBlazor.MudChip<string>>(2);
            __builder.AddComponentParameter(3, "Size", (global::MudBlazor.Size?)global::MudBlazor.Size.Small);
            __builder.AddComponentParameter(4, "Color", (global::MudBlazor.Color?)global::MudBlazor.Color.Primary);
            __builder.AddComponentParameter(5, "Variant", (global::MudBlazor.Variant?)global::MudBlazor.Variant.Outlined);
            __builder.AddComponentParameter(6, "Icon", TagIcon);
            __builder.AddComponentParameter(7, "OnClose", EventCallback.Factory.Create<global::MudBlazor.MudChip<string>>(this, () => RemoveAsync(captured)));
            __builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, captured)));
            __builder.CloseComponent();
        }
        if (!_editing)
        {
            __builder.OpenComponent<global::MudBlazor.MudChip<string>>(10);
            __builder.AddComponentParameter(11, "Size", (global::MudBlazor.Size?)global::MudBlazor.Size.Small);
            __builder.AddComponentParameter(12, "Variant", (global::MudBlazor.Variant?)global::MudBlazor.Variant.Outlined);
            __builder.AddComponentParameter(13, "Icon", global::MudBlazor.Icons.Material.Filled.Add);
            __builder.AddComponentParameter(14, "Style", "border-style:dashed;");
            __builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartEditing));
            __builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(17, "Tag")));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        // The autocomplete sits outside the flex row and replaces the add chip while editing.
        // AutoFocus puts the cursor in it as soon as the chip is clicked.
        if (_editing)
        {
            __builder.OpenComponent<global::MudBlazor.MudAutocomplete<string>>(18);
            __builder.AddComponentParameter(19, "Label", "Nuevo tag");
            __builder.AddComponentParameter(20, "Value", _pending);
            __builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, AddAsync));
            __builder.AddComponentParameter(22, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>(Search));
            __builder.AddComponentParameter(23, "CoerceValue", true);
            __builder.AddComponentParameter(24, "ResetValueOnEmptyText", true);
            __builder.AddComponentParameter(25, "AutoFocus", true);
            __builder.AddComponentParameter(26, "Margin", global::MudBlazor.Margin.Dense);
            __builder.AddComponentParameter(27, "Adornment", global::MudBlazor.Adornment.End);
            __builder.AddComponentParameter(28, "AdornmentIcon", global::MudBlazor.Icons.Material.Filled.Close);
            __builder.AddComponentParameter(29, "AdornmentAriaLabel", "Cerrar");
            __builder.AddComponentParameter(30, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, StopEditing));
            __builder.AddComponentParameter(31, "HelperText", "Enter para agregar. Ej.: DEVOLVER, Vacaciones");
            __builder.AddComponentReferenceCapture(32, reference => _input = (global::MudBlazor.MudAutocomplete<string>)reference);
            __builder.CloseComponent();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Suggestions from both expenses and incomes are loaded once per component instance. Tags
        // saved elsewhere afterwards only appear when the component is created again.
        var transactions = await UnitOfWork.Transactions.FindAsync(t => t.Tags != null);
        var purchases = await UnitOfWork.Purchases.FindAsync(p => p.Tags != null);
        _known = TagList.Collect(transactions.Select(t => t.Tags).Concat(purchases.Select(p => p.Tags)));
    }

    protected override void OnParametersSet()
    {
        // Resincronizar solo si el valor entrante no equivale a lo que mostramos.
        if (TagList.Normalize(string.Join(", ", _tags)) != TagList.Normalize(Value))
        {
            // Rebuild only when the incoming value differs after TagList.Normalize. When the
            // parent passes back the string sent by NotifyAsync, the list keeps its current order
            // and spelling.
            _tags.Clear();
            _tags.AddRange(TagList.Parse(Value));
        }
    }

    private void StartEditing() => _editing = true;

    private void StopEditing()
    {
        _pending = null;
        _editing = false;
    }

    private Task<IEnumerable<string>> Search(string? search, CancellationToken _)
    {
        // Tags already on the record are never suggested again, compared with TagList.Comparer.
        var candidates = _known.Where(k => !_tags.Contains(k, TagList.Comparer));
        // With blank text every unused known tag is listed, so opening the box shows the whole
        // vocabulary.
        if (string.IsNullOrWhiteSpace(search))
            return Task.FromResult<IEnumerable<string>>(candidates);

        var text = search.Trim();
        // Matching is a case-insensitive substring test in the current culture. The typed text is
        // then put first unless it is already a suggestion or already on the record.
        var matches = candidates
            .Where(k => k.Contains(text, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        // Ofrecer crear el tag tal cual esté tipeado.
        if (!matches.Contains(text, TagList.Comparer) && !_tags.Contains(text, TagList.Comparer))
            matches.Insert(0, text);

        return Task.FromResult<IEnumerable<string>>(matches);
    }

    private async Task AddAsync(string? value)
    {
        // Blank input is ignored and the editor stays open.
        if (string.IsNullOrWhiteSpace(value))
            return;

        // One entry may parse into several tags. Each is added once, skipping any already present
        // under TagList.Comparer.
        foreach (var tag in TagList.Parse(value))
        {
            if (!_tags.Contains(tag, TagList.Comparer))
                _tags.Add(tag);
        }

        // Clearing the pending text makes the next edit start empty.
        StopEditing();
        await NotifyAsync();
    }

    private async Task RemoveAsync(string tag)
    {
        _tags.Remove(tag);
        await NotifyAsync();
    }

    /// <summary>
    /// The parent receives the joined list. If it passes that back as Value, OnParametersSet finds
    /// it equivalent and leaves the list alone.
    /// </summary>
    private Task NotifyAsync() => ValueChanged.InvokeAsync(TagList.Join(_tags));
}
