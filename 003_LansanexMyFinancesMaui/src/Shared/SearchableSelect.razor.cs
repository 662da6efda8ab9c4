using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Lansanex.MyFinances.Maui.Services;

namespace Lansanex.MyFinances.Maui.Shared;

public partial class SearchableSelect<TValue> : ComponentBase, IAsyncDisposable
{
    [Parameter] public IReadOnlyList<SelectOption<TValue>> Items { get; set; } = Array.Empty<SelectOption<TValue>>();
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue?> ValueChanged { get; set; }
    [Parameter] public string Label { get; set; } = string.Empty;
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? HelperText { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Clearable { get; set; } = true;

    /// <summary>
    /// Si es true, el trigger y los items muestran la ruta completa
    /// (ancestros &gt; hoja) en vez de solo la hoja.
    /// </summary>
    [Parameter] public bool ShowPath { get; set; }

    /// <summary>
    /// Texto del item de accion al pie del panel (ej. "Crear cuenta").
    /// Aparece siempre que haya OnAction, busque o no.
    /// </summary>
    [Parameter] public string? ActionText { get; set; }

    /// <summary>
    /// Lo que hace el item de accion. Recibe la busqueda actual (ya
    /// recortada) como nombre sugerido.
    /// </summary>
    [Parameter] public EventCallback<string> OnAction { get; set; }

    [Inject] private NavigationFlowService Flow { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Id del panel desplegable; es el elemento que mantiene a la vista mfKeepInView.
    /// </summary>
    private string _panelId => _scrollId + "-panel";

    private readonly string _scrollId = $"ss-{Guid.NewGuid():N}";
    private bool _isOpen = false;
    private string _search = string.Empty;
    private bool _scrollToSelected = false;

    // Estado específico de modo árbol
    private readonly HashSet<TValue> _expandedItems = new();
    private readonly HashSet<string> _collapsedSeparators =
        new(StringComparer.Ordinal);

    private bool _keepInViewAttached = false;
    private IDisposable? _backOverlay;
    private MudBlazor.MudTextField<string>? _searchRef;
    private bool _expandedInitialized = false;

    // Ruta completa por item, recalculada cuando cambia Items (no por cada item renderizado).
    private IReadOnlyList<SelectOption<TValue>>? _pathsFor;
    private Dictionary<SelectOption<TValue>, string> _paths = new();

    private bool HasValue => Value is not null;

    /// <summary>
    /// Detecta si los items tienen estructura de árbol (padre-hijo o separadores).
    /// </summary>
    private bool IsTreeMode =>
        Items.Any(i => i.Depth > 0 || i.HasChildren || i.IsSeparator);

    private SelectOption<TValue>? SelectedItem =>
        Items.FirstOrDefault(i => !i.IsSeparator && IsSelected(i.Value));

    private string? SelectedLabel =>
        SelectedItem is not null ? DisplayLabel(SelectedItem) : null;

    private string? SelectedSubLabel => SelectedItem?.SubLabel;
    private string? SelectedIcon => SelectedItem?.Icon;
    private string? SelectedColor => SelectedItem?.Color;
    private string? SelectedIconColor => SelectedItem?.IconColor;

    private IEnumerable<SelectOption<TValue>> FilteredItems
    {
        get
        {
            // With an empty or whitespace search, every non-separator item is returned in order,
            // and depth is ignored.
            if (string.IsNullOrWhiteSpace(_search))
                return Items.Where(i => !i.IsSeparator);

            var result = new List<SelectOption<TValue>>();
            int? matchedDepth = null;

            // A matching label pulls in every item after it that is deeper, so a match keeps its
            // whole subtree. For example, with search "foo", "Food"(0), "Groceries"(1) and
            // "Rent"(0), the first two are kept and "Rent" is tested on its own.
            foreach (var item in Items)
            {
                if (item.IsSeparator)
                {
                    // A separator ends any subtree that is being carried over from an earlier
                    // match.
                    matchedDepth = null;
                    continue;
                }

                if (matchedDepth is int md && item.Depth > md)
                {
                    result.Add(item);
                    continue;
                }

                // An item at the same depth as the match, or shallower, ends the subtree and must
                // match on its own label.
                matchedDepth = null;

                if (item.Label.Contains(_search, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(item);
                    matchedDepth = item.Depth;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// El trigger y los items muestran la hoja; segun ShowPath, la
    /// ruta completa.
    /// </summary>
    private string DisplayLabel(SelectOption<TValue> item) =>
        ShowPath ? PathOf(item) : item.Label;

    /// <summary>
    /// Ruta completa del item (ancestros por profundidad, incluida la hoja).
    /// Se recalcula una vez por lista, no por item.
    /// </summary>
    private string PathOf(SelectOption<TValue> item)
    {
        // The cache is keyed by the identity of the list. A new Items instance rebuilds it, but
        // the same list changed in place keeps the old paths.
        if (!ReferenceEquals(_pathsFor, Items))
        {
            _pathsFor = Items;
            _paths = new Dictionary<SelectOption<TValue>, string>();

            var ancestors = new List<string>();
            foreach (var next in Items)
            {
                if (next.IsSeparator)
                {
                    ancestors.Clear();
                    continue;
                }

                // This trims the ancestor stack so that only entries shallower than this item
                // remain. For example, with A(0), B(1), C(2) and D(1), D gets "A > D".
                if (ancestors.Count > next.Depth)
                    ancestors.RemoveRange(next.Depth, ancestors.Count - next.Depth);

                ancestors.Add(next.Label);
                // TryAdd keeps the first path when two options compare equal.
                _paths.TryAdd(next, string.Join(" > ", ancestors));
            }
        }

        // Options not found in Items fall back to their plain label.
        return _paths.GetValueOrDefault(item, item.Label);
    }

    /// <summary>
    /// Compara por igualdad normal, no por identidad.
    /// </summary>
    private bool IsSelected(TValue value) =>
        EqualityComparer<TValue>.Default.Equals(value, Value);

    /// <summary>
    /// Árbol → lista plana con indentación, respetando expansión y separadores.
    /// Solo se usa cuando IsTreeMode es true y no hay búsqueda activa.
    /// </summary>
    private List<SelectOption<TValue>> TreeVisibleItems()
    {
        var result = new List<SelectOption<TValue>>();
        // This holds, per depth, whether the last visible node at that depth is expanded. An item
        // is shown only when every shallower level is expanded.
        var nodeExpanded = new Dictionary<int, bool>();
        bool sectionCollapsed = false;

        foreach (var item in Items)
        {
            if (item.IsSeparator)
            {
                // Collapse state is keyed by label, so separators with the same label collapse
                // together.
                sectionCollapsed = _collapsedSeparators.Contains(item.Label);
                result.Add(item);
                continue;
            }

            if (sectionCollapsed)
                continue;

            bool ancestorsAllExpanded = true;
            for (int d = 0; d < item.Depth; d++)
            {
                if (!nodeExpanded.GetValueOrDefault(d))
                {
                    ancestorsAllExpanded = false;
                    break;
                }
            }

            if (!ancestorsAllExpanded)
                continue;

            result.Add(item);
            nodeExpanded[item.Depth] = item.HasChildren && _expandedItems.Contains(item.Value);
        }

        return result;
    }

    private void ToggleExpand(TValue value)
    {
        // Add returns false when the value is already present, so this flips the state.
        if (!_expandedItems.Add(value))
            _expandedItems.Remove(value);
    }

    private void ToggleSeparator(string label)
    {
        if (!_collapsedSeparators.Add(label))
            _collapsedSeparators.Remove(label);
    }

    protected override void OnParametersSet()
    {
        // Expandir todos los árboles padre → hijo solo la primera vez
        if (!_expandedInitialized)
        {
            // Expanding all parents happens once, at the first parameter set that contains a
            // parent. Parents that arrive later start collapsed.
            if (Items.Any(i => i.HasChildren))
            {
                _expandedInitialized = true;
                foreach (var item in Items.Where(i => i.HasChildren))
                    _expandedItems.Add(item.Value);
            }
        }
    }

    private async Task Toggle()
    {
        if (Disabled) return;

        _isOpen = !_isOpen;
        if (_isOpen)
        {
            // Registrar el panel abierto como overlay para que el botón Atrás lo cierre.
            _backOverlay ??= Flow.RegisterOverlay(() => InvokeAsync(async () =>
            {
                await Close();
                StateHasChanged();
            }));

            _search = string.Empty;
            _scrollToSelected = true;
            // Awaiting here lets the panel render so that _searchRef is assigned before focusing.
            await Task.Delay(50);
            if (_searchRef is not null)
                await _searchRef.FocusAsync();
        }
        else
        {
            await DetachKeepInViewAsync();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_scrollToSelected && _isOpen)
        {
            // The flag is cleared before awaiting JS so that later renders do not scroll again.
            _scrollToSelected = false;
            // Lleva el item seleccionado al centro de la lista.
            await JS.InvokeVoidAsync("eval",
                $"(function(){{var c=document.getElementById('{_scrollId}');if(c){{" +
                $"var s=c.querySelector('.ss-item.ss-selected');" +
                $"if(s)s.scrollIntoView({{block:'center'}});}}}})()");
        }

        // keep-in-view necesita el panel ya renderizado; se adjunta una vez por apertura.
        if (_isOpen && !_keepInViewAttached)
        {
            // The flag is set before the await so that an overlapping render cannot attach twice.
            _keepInViewAttached = true;
            await JS.InvokeVoidAsync("mfKeepInView.attach", _panelId);
        }
    }

    private async Task DetachKeepInViewAsync()
    {
        // The back overlay is released on every close path, even when keep-in-view was never
        // attached.
        _backOverlay?.Dispose();
        _backOverlay = null;

        if (!_keepInViewAttached)
            return;

        _keepInViewAttached = false;
        await JS.InvokeVoidAsync("mfKeepInView.detach", _panelId);
    }

    /// <summary>
    /// Cierre interno por click fuera o por el botón Atrás.
    /// </summary>
    private async Task Close()
    {
        _isOpen = false;
        _search = string.Empty;
        await DetachKeepInViewAsync();
    }

    private async Task SelectItemAsync(SelectOption<TValue> item)
    {
        _isOpen = false;
        _search = string.Empty;
        await DetachKeepInViewAsync();
        await ValueChanged.InvokeAsync(item.Value);
    }

    /// <summary>
    /// Al desmontarse suelta el overlay de retroceso y el keep-in-view.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Detaching can throw JSDisconnectedException if the webview is already gone while the
        // component is disposed.
        try
        {
            await DetachKeepInViewAsync();
        }
        catch (JSDisconnectedException)
        {
            // El webview ya no existe.
        }
    }

    /// <summary>
    /// Cierra el panel y pasa al padre la busqueda actual (recortada)
    /// como nombre sugerido.
    /// </summary>
    private async Task InvokeActionAsync()
    {
        // The search is trimmed before Close, because Close clears _search.
        var search = _search.Trim();
        await Close();
        await OnAction.InvokeAsync(search);
    }

    private async Task ClearAsync()
    {
        await ValueChanged.InvokeAsync(default);
    }
}
