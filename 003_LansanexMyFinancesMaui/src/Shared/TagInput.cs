/*
 * Lets the user edit one tag string as a row of removable chips plus an autocomplete for adding
 * more. On start it loads rows with tags from the unit of work's Transactions and Purchases and
 * passes all their tags to TagList.Collect to build the suggestion list. OnParametersSet rebuilds
 * the local list from Value only when the two differ after TagList.Normalize. Adding or removing a
 * tag changes the local list first and then sends TagList.Join of that list through ValueChanged.
 */
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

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
    /// <summary>
    /// Suggestions are loaded once in OnInitializedAsync and stay empty until those queries finish,
    /// so Search offers no known tags before then.
    /// </summary>
    private IReadOnlyList<string> _known = Array.Empty<string>();
    private MudAutocomplete<string>? _input;
    private string? _pending;
    /// <summary>
    /// Switches between the dashed "Tag" chip and the autocomplete, so only one of the two is
    /// rendered at a time.
    /// </summary>
    private bool _editing;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex;flex-wrap:wrap;align-items:center;gap:4px;");
        foreach (var tag in _tags)
        {
            builder.OpenComponent<MudChip<string>>(2);
            builder.AddComponentParameter(3, "Size", Size.Small);
            builder.AddComponentParameter(4, "Color", Color.Primary);
            builder.AddComponentParameter(5, "Variant", Variant.Outlined);
            builder.AddComponentParameter(6, "Icon", TagIcon);
            // The foreach variable is fresh on each iteration, so each chip's close callback
            // removes its own tag.
            builder.AddComponentParameter(7, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, () => RemoveAsync(tag)));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, tag)));
            builder.CloseComponent();
        }
        if (!_editing)
        {
            builder.OpenComponent<MudChip<string>>(10);
            builder.AddComponentParameter(11, "Size", Size.Small);
            builder.AddComponentParameter(12, "Variant", Variant.Outlined);
            builder.AddComponentParameter(13, "Icon", Icons.Material.Filled.Add);
            builder.AddComponentParameter(14, "Style", "border-style:dashed;");
            builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartEditing));
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, "Tag")));
            builder.CloseComponent();
        }
        builder.CloseElement();
        // The autocomplete is rendered after the flex div is closed, so it sits outside the chip
        // row.
        if (_editing)
        {
            builder.OpenComponent<MudAutocomplete<string>>(18);
            builder.AddComponentParameter(19, "Label", "Nuevo tag");
            builder.AddComponentParameter(20, "Value", _pending);
            builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, AddAsync));
            builder.AddComponentParameter(22, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<string>>>(Search));
            builder.AddComponentParameter(23, "CoerceValue", true);
            builder.AddComponentParameter(24, "ResetValueOnEmptyText", true);
            builder.AddComponentParameter(25, "AutoFocus", true);
            builder.AddComponentParameter(26, "Margin", Margin.Dense);
            builder.AddComponentParameter(27, "Adornment", Adornment.End);
            builder.AddComponentParameter(28, "AdornmentIcon", Icons.Material.Filled.Close);
            builder.AddComponentParameter(29, "AdornmentAriaLabel", "Cerrar");
            builder.AddComponentParameter(30, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, StopEditing));
            builder.AddComponentParameter(31, "HelperText", "Enter para agregar. Ej.: DEVOLVER, Vacaciones");
            builder.AddComponentReferenceCapture(32, reference => _input = (MudAutocomplete<string>)reference);
            builder.CloseComponent();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Only rows whose Tags is not null are fetched, and the two queries run one after the
        // other.
        var transactions = await UnitOfWork.Transactions.FindAsync(t => t.Tags != null);
        var purchases = await UnitOfWork.Purchases.FindAsync(p => p.Tags != null);
        _known = TagList.Collect(transactions.Select(t => t.Tags).Concat(purchases.Select(p => p.Tags)));
    }

    /// <summary>
    /// Joining _tags with ", " turns the local list into the same kind of string as Value, so both
    /// can go through Normalize and be compared; a null Value is normalized as well.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Resincronizar solo si el valor entrante no equivale a lo que mostramos.
        if (TagList.Normalize(string.Join(", ", _tags)) != TagList.Normalize(Value))
        {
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
        // Tags already on the chip row are left out of the suggestions, matched with
        // TagList.Comparer.
        var candidates = _known.Where(k => !_tags.Contains(k, TagList.Comparer));
        // An empty or blank search lists every known tag that is not already a chip.
        if (string.IsNullOrWhiteSpace(search))
            return Task.FromResult<IEnumerable<string>>(candidates);

        var text = search.Trim();
        // Matching is by substring with case ignored under the current culture, so "vac" matches
        // "Vacaciones".
        var matches = candidates
            .Where(k => k.Contains(text, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        // Ofrecer crear el tag tal cual esté tipeado.
        if (!matches.Contains(text, TagList.Comparer) && !_tags.Contains(text, TagList.Comparer))
            matches.Insert(0, text);

        // For example, if the user types "devolver" and the known tags include "DEVOLVER", the raw
        // text is added at the top only if TagList.Comparer does not treat the two as equal.
        return Task.FromResult<IEnumerable<string>>(matches);
    }

    private async Task AddAsync(string? value)
    {
        // Blank values are ignored and the editor stays open.
        if (string.IsNullOrWhiteSpace(value))
            return;

        // One value may hold several tags, so it is parsed, and each tag that TagList.Comparer
        // finds already present is skipped.
        foreach (var tag in TagList.Parse(value))
        {
            if (!_tags.Contains(tag, TagList.Comparer))
                _tags.Add(tag);
        }

        // Closing the editor clears _pending before the parent is notified.
        StopEditing();
        await NotifyAsync();
    }

    private async Task RemoveAsync(string tag)
    {
        // Removal uses ordinary string equality, which works because the chip's text comes from
        // _tags itself.
        _tags.Remove(tag);
        await NotifyAsync();
    }

    /// <summary>
    /// The parent gets the whole list as one joined string, never as single tags.
    /// </summary>
    private Task NotifyAsync() => ValueChanged.InvokeAsync(TagList.Join(_tags));
}
