/*
 * A settings page lists categories in three collapsible sections (expenses, income, system) and
 * builds its markup by hand in BuildRenderTree. Categories are loaded once into _all, and each
 * section queries that list in memory: it picks root categories, then flattens each root's visible
 * subtree with a depth used for indentation. The search text, the show-archived flag and the open
 * state of each section are read and written through the injected CategoryListViewState, not
 * stored in the component. Create, edit, archive, reactivate and delete actions open a dialog or
 * message box, save through IUnitOfWork, then call LoadAsync so the next render shows the change.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Settings;

[Route("/settings/categories")]
public class CategoryList : ComponentBase
{
    // Estado del filtro y de las secciones vive en CategoryListViewState.
    private bool _loading = true;

    /// <summary>
    /// Holds every category whose IsDeleted is false, including archived (inactive) and system
    /// ones. It stays empty until the first LoadAsync completes. The section queries,
    /// HijosOrdenados and the visibility check all run over this list without touching the store
    /// again.
    /// </summary>
    private List<Category> _all = new();

    /// <summary>
    /// These wrappers forward to State, so the toggle lambdas and the filter callbacks change the
    /// shared view state rather than a local field.
    /// </summary>
    private bool _egresosOpen { get => State.EgresosOpen; set => State.EgresosOpen = value; }
    private bool _ingresosOpen { get => State.IngresosOpen; set => State.IngresosOpen = value; }
    private bool _sistemaOpen  { get => State.SistemaOpen;  set => State.SistemaOpen = value; }
    private string _search     { get => State.Search;       set => State.Search = value; }
    private bool _showArchived { get => State.ShowArchived; set => State.ShowArchived = value; }

    [Inject] private CategoryListViewState State { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    [Inject] private IDialogService DialogService { get; set; } = default!;

    [Inject] private IUnitOfWork UnitOfWork { get; set; } = default!;

    /// <summary>
    /// Shared by the create, create-sub and edit dialogs: large maximum width, stretched to fill
    /// it.
    /// </summary>
    private static readonly DialogOptions CategoryDialogOptions = new()
    {
        MaxWidth = MaxWidth.Large,
        FullWidth = true
    };

    // Hover-reveal (solo en dispositivos con hover, ej. desktop): en movil
    // (touch) los botones de accion siempre se ven porque no hay hover.
    private const string RowStyles =
        "<style>\n" +
        "    .cat-row-actions { transition: opacity 0.1s; }\n" +
        "    @media (hover: hover) {\n" +
        "        .cat-row:not(:hover) .cat-row-actions {\n" +
        "            opacity: 0;\n" +
        "            pointer-events: none;\n" +
        "        }\n" +
        "    }\n" +
        "</style>\n\n";

    /// <summary>
    /// _loading is cleared only after the first load. Until then BuildRenderTree draws the header
    /// and a spinner and returns before any section.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        _loading = false;
    }

    private async Task LoadAsync()
    {
        // Deleted rows are dropped here, but archived rows are kept because show-archived hides or
        // shows them on the client. Each call replaces the list with a fresh one.
        _all = (await UnitOfWork.Categories.GetAllAsync()).Where(c => !c.IsDeleted).ToList();
    }

    /// <summary>
    /// Expense roots are top-level, non-system categories in any group other than Income, sorted by
    /// name. A root is listed only if it or some descendant passes IsSubtreeVisible.
    /// </summary>
    private IEnumerable<Category> EgresosOrdenados() =>
        _all
            .Where(c => c.ParentCategoryId is null
                     && !c.IsSystem
                     && c.Group != CategoryGroup.Income
                     && IsSubtreeVisible(c))
            .OrderBy(c => c.Name);

    private IEnumerable<Category> IngresosOrdenados() =>
        _all
            .Where(c => c.ParentCategoryId is null
                     && !c.IsSystem
                     && c.Group == CategoryGroup.Income
                     && IsSubtreeVisible(c))
            .OrderBy(c => c.Name);

    /// <summary>
    /// System roots are selected by IsSystem alone, whatever their group. A system category in the
    /// Income group therefore appears here and not under Ingresos.
    /// </summary>
    private IEnumerable<Category> SistemaOrdenados() =>
        _all
            .Where(c => c.ParentCategoryId is null
                     && c.IsSystem
                     && IsSubtreeVisible(c))
            .OrderBy(c => c.Name);

    /// <summary>
    /// Gives the visible children of one parent, sorted by name. The visibility rule is applied to
    /// every level, so an inactive node hides its whole branch while show-archived is off, even
    /// when an active descendant matches the search. For example, searching "super" with active
    /// "Comida" and its child "Supermercado" shows both: Comida stays visible through its child.
    /// </summary>
    private IEnumerable<Category> HijosOrdenados(Guid parentId) =>
        _all.Where(c => c.ParentCategoryId == parentId && IsSubtreeVisible(c))
            .OrderBy(c => c.Name);

    // ── Búsqueda + show-archived ──────────────────────────────────────
    private bool IsFiltering => !string.IsNullOrWhiteSpace(_search) || _showArchived;

    /// <summary>
    /// Empty or whitespace-only search matches every name. Otherwise it is a case-insensitive
    /// substring test on the untrimmed text, so " super" with a leading space matches only names
    /// that contain " super".
    /// </summary>
    private bool MatchesSearch(Category c) =>
        string.IsNullOrWhiteSpace(_search) ||
        c.Name.Contains(_search, StringComparison.OrdinalIgnoreCase);

    // Una categoría es visible si cumple el search, o si tiene algún
    // descendiente visible (para conservar contexto en el tree).
    private bool IsSubtreeVisible(Category c) =>
        (_showArchived || c.IsActive) &&
        (MatchesSearch(c) ||
         _all.Where(x => x.ParentCategoryId == c.Id)
             .Any(IsSubtreeVisible));

    /// <summary>
    /// Builds the single filter option. Its count covers every loaded inactive category and ignores
    /// the search text. Toggling it writes _showArchived, which goes to State.
    /// </summary>
    private IReadOnlyList<EntityFilterOption> BuildFilters() =>
    [
        new()
        {
            Label = "Mostrar archivadas",
            Count = _all.Count(c => !c.IsActive),
            IsActive = _showArchived,
            OnChanged = EventCallback.Factory.Create<bool>(this, v => _showArchived = v)
        }
    ];

    /// <summary>
    /// Walks the tree depth-first in pre-order: each node comes first, then its visible children,
    /// each at one more depth. Root "Comida" with child "Super" and grandchild "Carnes" yields
    /// (Comida,0), (Super,1), (Carnes,2). Results are produced lazily as the render loop reads
    /// them.
    /// </summary>
    private IEnumerable<(Category cat, int depth)> FlattenSubtree(Category cat, int depth = 0)
    {
        yield return (cat, depth);
        foreach (var child in HijosOrdenados(cat.Id))
            foreach (var item in FlattenSubtree(child, depth + 1))
                yield return item;
    }

    // ---- CRUD ----
    private async Task OpenNewRootDialog()
    {
        // A new root category: nothing is being edited and no parent is preset. The dialog
        // receives the whole loaded list.
        var p = new DialogParameters<CategoryFormDialog>
        {
            { x => x.EditingCategory, null },
            { x => x.InitialParentId, null },
            { x => x.AllCategories, _all }
        };
        var dlg = await DialogService.ShowAsync<CategoryFormDialog>("Nueva categoria", p, CategoryDialogOptions);
        // Only a non-null, non-canceled result counts as success and triggers the toast and
        // reload. Cancelling leaves _all untouched.
        var result = await dlg.Result;
        if (result is not null && !result.Canceled)
        {
            Snackbar.Add("Categoria creada.", Severity.Success);
            await LoadAsync();
        }
    }

    private async Task OpenNewSubDialog(Category parent)
    {
        // Same as a new root, except InitialParentId is preset to the parent's id and the dialog
        // title names the parent.
        var p = new DialogParameters<CategoryFormDialog>
        {
            { x => x.EditingCategory, null },
            { x => x.InitialParentId, parent.Id },
            { x => x.AllCategories, _all }
        };
        var dlg = await DialogService.ShowAsync<CategoryFormDialog>($"Subcategoria de {parent.Name}", p, CategoryDialogOptions);
        var result = await dlg.Result;
        if (result is not null && !result.Canceled)
        {
            Snackbar.Add("Categoria creada.", Severity.Success);
            await LoadAsync();
        }
    }

    private async Task OpenEditDialog(Category cat)
    {
        // The entity passed for editing is the same instance held in _all, and no parent is
        // preset.
        var p = new DialogParameters<CategoryFormDialog>
        {
            { x => x.EditingCategory, cat },
            { x => x.InitialParentId, null },
            { x => x.AllCategories, _all }
        };
        var dlg = await DialogService.ShowAsync<CategoryFormDialog>("Editar categoria", p, CategoryDialogOptions);
        var result = await dlg.Result;
        if (result is not null && !result.Canceled)
        {
            Snackbar.Add("Categoria actualizada.", Severity.Success);
            await LoadAsync();
        }
    }

    private async Task ArchiveAsync(Category cat)
    {
        // System rows never show action buttons, but this method still refuses them with a
        // warning.
        if (cat.IsSystem)
        {
            Snackbar.Add("Las categorias del sistema no se pueden archivar.", Severity.Warning);
            return;
        }
        // The message box result is nullable. Only an explicit true continues; cancelling or
        // dismissing returns without changes.
        var confirm = await DialogService.ShowMessageBoxAsync(
            "Archivar",
            $"Archivar \"{cat.Name}\"? No aparecera en selectores pero se conserva en el historial.",
            yesText: "Archivar", cancelText: "Cancelar");
        if (confirm != true) return;
        // The in-memory instance is changed first, then marked for update and saved. The reload
        // that follows rebuilds _all from the store.
        cat.IsActive = false;
        UnitOfWork.Categories.Update(cat);
        await UnitOfWork.SaveChangesAsync();
        Snackbar.Add("Archivada.", Severity.Success);
        await LoadAsync();
    }

    private async Task ReactivateAsync(Category cat)
    {
        // Reactivation asks for no confirmation and has no system check. Its button is rendered
        // only for inactive, non-system rows.
        cat.IsActive = true;
        UnitOfWork.Categories.Update(cat);
        await UnitOfWork.SaveChangesAsync();
        Snackbar.Add("Reactivada.", Severity.Success);
        await LoadAsync();
    }

    private async Task DeleteAsync(Category cat)
    {
        if (cat.IsSystem)
        {
            Snackbar.Add("Las categorias del sistema no se pueden eliminar.", Severity.Warning);
            return;
        }

        // Any non-deleted child blocks deletion, whether it is active or archived, so
        // subcategories must be handled first.
        if (_all.Any(c => c.ParentCategoryId == cat.Id && c.IsDeleted == false))
        {
            Snackbar.Add("Elimina o archiva las subcategorias antes de borrar esta.", Severity.Warning);
            return;
        }

        // Pre-chequeo del RESTRICT (TransactionLine y PurchaseItem referencian CategoryId).
        var blockingLines = await UnitOfWork.TransactionLines.CountIgnoringFiltersAsync(
            l => l.CategoryId == cat.Id && l.IsDeleted == false);
        // Both reference counts are taken before the confirmation, so the user is never asked to
        // confirm a delete that would be refused.
        var blockingPurchaseItems = await UnitOfWork.PurchaseItems.CountIgnoringFiltersAsync(
            i => i.CategoryId == cat.Id && i.IsDeleted == false);

        if (blockingLines > 0 || blockingPurchaseItems > 0)
        {
            // The message lists only the non-zero counts. For example, 3 lines and 2 items read
            // "tiene 3 movimiento(s), 2 item(s) de compra"; 3 lines and no items read "tiene 3
            // movimiento(s)".
            var reasons = new List<string>();
            if (blockingLines > 0) reasons.Add($"{blockingLines} movimiento(s)");
            if (blockingPurchaseItems > 0) reasons.Add($"{blockingPurchaseItems} item(s) de compra");
            Snackbar.Add(
                $"No se puede borrar \"{cat.Name}\": tiene {string.Join(", ", reasons)}.",
                Severity.Error);
            return;
        }

        var confirm = await DialogService.ShowMessageBoxAsync(
            "Borrar",
            $"Borrar definitivamente \"{cat.Name}\"? Esta accion no se puede deshacer.",
            yesText: "Borrar", cancelText: "Cancelar");
        if (confirm != true) return;

        // This is a soft delete: the row is flagged and stamped with the UTC time, then saved. The
        // following LoadAsync drops it from _all because of the IsDeleted filter.
        cat.IsDeleted = true;
        cat.DeletedAt = DateTime.UtcNow;
        UnitOfWork.Categories.Update(cat);
        await UnitOfWork.SaveChangesAsync();
        Snackbar.Add("Borrada.", Severity.Success);
        await LoadAsync();
    }

    // ---- Render ----
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Categorias — My Finances")));
        builder.CloseComponent();

        // The style block is emitted as raw markup so the cat-row and cat-row-actions classes in
        // each row pick up the hover rule.
        builder.AddMarkupContent(3, RowStyles);

        // The header row holds the title, a flexible slot for the filter bar on wide screens, and
        // the new-category button.
        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(7, "Spacing", 3);
        builder.AddComponentParameter(8, "Class", "mb-4");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(10);
            header.AddComponentParameter(11, "Typo", Typo.h5);
            header.AddComponentParameter(12, "Style", "flex-shrink:0;");
            header.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(14, "Categorias")));
            header.CloseComponent();

            // Hidden on small screens. On wider screens the div takes the free space, and the
            // filter bar appears only after loading and when at least one category exists.
            header.OpenComponent<MudHidden>(15);
            header.AddComponentParameter(16, "Breakpoint", Breakpoint.SmAndDown);
            header.AddAttribute(17, "ChildContent", (RenderFragment)(hidden =>
            {
                hidden.OpenElement(18, "div");
                hidden.AddAttribute(19, "style", "flex:1; min-width:0;");
                if (!_loading && _all.Any())
                {
                    RenderFilterBar(hidden, 20, null);
                }
                hidden.CloseElement();
            }));
            header.CloseComponent();

            header.OpenComponent<MudButton>(21);
            header.AddComponentParameter(22, "Variant", Variant.Filled);
            header.AddComponentParameter(23, "Color", Color.Primary);
            header.AddComponentParameter(24, "StartIcon", Icons.Material.Filled.Add);
            header.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNewRootDialog));
            header.AddComponentParameter(26, "Style", "flex-shrink:0;");
            header.AddAttribute(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, "Nueva categoria")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // While loading, the method stops here, so neither the small-screen filter bar nor any
        // section is built.
        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(29);
            builder.AddComponentParameter(30, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        // A second filter bar for small screens, where the header copy is hidden. Both bars bind
        // to the same _search, and only one is shown at each breakpoint.
        builder.OpenComponent<MudHidden>(31);
        builder.AddComponentParameter(32, "Breakpoint", Breakpoint.MdAndUp);
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(hidden => RenderFilterBar(hidden, 34, "mb-3")));
        builder.CloseComponent();

        // ---------- Seccion: Egresos ----------
        RenderSection(builder, 35, "Egresos", _egresosOpen, () => _egresosOpen = !_egresosOpen,
            EgresosOrdenados, "Sin categorias de egresos.");

        // ---------- Seccion: Ingresos ----------
        RenderSection(builder, 36, "Ingresos", _ingresosOpen, () => _ingresosOpen = !_ingresosOpen,
            IngresosOrdenados, "Sin categorias de ingresos.");

        // ---------- Seccion: Sistema ----------
        RenderSection(builder, 37, "Sistema", _sistemaOpen, () => _sistemaOpen = !_sistemaOpen,
            SistemaOrdenados, null);
    }

    /// <summary>
    /// The region gives the bar its own sequence numbers, so the method can be called at sequence
    /// 20 and at 34 without clashing. Class is added only when a value is given.
    /// </summary>
    private void RenderFilterBar(RenderTreeBuilder builder, int sequence, string? cssClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<EntityFilterBar>(0);
        builder.AddComponentParameter(1, "SearchPlaceholder", "Buscar categoria...");
        builder.AddComponentParameter(2, "Filters", BuildFilters());
        if (cssClass is not null)
        {
            builder.AddComponentParameter(3, "Class", cssClass);
        }
        builder.AddComponentParameter(4, "SearchText", _search);
        builder.AddComponentParameter(5, "SearchTextChanged",
            EventCallback.Factory.Create<string>(this, value => _search = value));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Clicking the header runs toggle, which flips the matching flag in State. The body is built
    /// when the section is open or while any search or show-archived filter is active, so matches
    /// are not hidden inside collapsed sections.
    /// </summary>
    private void RenderSection(RenderTreeBuilder builder, int sequence, string title, bool open, Action toggle,
        Func<IEnumerable<Category>> roots, string? emptyText)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");

        builder.OpenComponent<MudStack>(2);
        builder.AddComponentParameter(3, "Row", true);
        builder.AddComponentParameter(4, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(5, "Spacing", 1);
        builder.AddComponentParameter(6, "Class", "cursor-pointer mb-1");
        builder.AddComponentParameter(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(9);
            header.AddComponentParameter(10, "Typo", Typo.overline);
            header.AddComponentParameter(11, "Color", Color.Secondary);
            header.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, title)));
            header.CloseComponent();

            header.OpenComponent<MudIcon>(14);
            header.AddComponentParameter(15, "Icon", open ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
            header.AddComponentParameter(16, "Size", Size.Small);
            header.AddComponentParameter(17, "Color", Color.Secondary);
            header.CloseComponent();
        }));
        builder.CloseComponent();

        if (open || IsFiltering)
        {
            // The empty message appears only when emptyText is given and no root is visible.
            // Sistema passes null and shows nothing when empty.
            if (emptyText is not null && !roots().Any())
            {
                builder.OpenComponent<MudText>(18);
                builder.AddComponentParameter(19, "Typo", Typo.caption);
                builder.AddComponentParameter(20, "Color", Color.Secondary);
                builder.AddComponentParameter(21, "Class", "ml-2");
                builder.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, emptyText)));
                builder.CloseComponent();
            }

            // roots() is called again here, so the query runs a second time over the current _all.
            foreach (var cat in roots())
            {
                foreach (var (item, depth) in FlattenSubtree(cat))
                {
                    // Roots get an empty style. Depth 2 gives margin-left:40px plus a left divider
                    // border, so nesting shows as indented guide lines.
                    string indent = depth > 0
                        ? $"margin-left:{depth * 20}px; padding-left:10px; border-left:1px solid var(--mud-palette-divider);"
                        : "";
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "style", indent);
                    builder.AddContent(26, RowTemplate(item));
                    builder.CloseElement();
                }
            }
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each access returns a new fragment for one category row. Root dots are 10px and child dots
    /// 8px; inactive rows get their name at 0.6 opacity.
    /// </summary>
    private RenderFragment<Category> RowTemplate => cat => builder =>
    {
        string dotSize = cat.ParentCategoryId is null ? "10px" : "8px";
        string dimStyle = cat.IsActive ? "" : "opacity:0.60;";

        builder.OpenElement(0, "div");
        builder.OpenComponent<MudPaper>(1);
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddComponentParameter(3, "Class", "pa-2 mb-1 cat-row");
        builder.AddComponentParameter(4, "Style", "border: 0.5px solid var(--mud-palette-divider); border-radius: 8px;");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(6);
            paper.AddComponentParameter(7, "Row", true);
            paper.AddComponentParameter(8, "AlignItems", AlignItems.Center);
            paper.AddComponentParameter(9, "Justify", Justify.SpaceBetween);
            paper.AddAttribute(10, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudStack>(11);
                row.AddComponentParameter(12, "Row", true);
                row.AddComponentParameter(13, "AlignItems", AlignItems.Center);
                row.AddComponentParameter(14, "Spacing", 2);
                row.AddComponentParameter(15, "Style", "min-width:0; flex:1;");
                row.AddAttribute(16, "ChildContent", (RenderFragment)(info =>
                {
                    // The dot is drawn only when Color is non-empty. The color string is placed
                    // into the CSS background as-is.
                    if (!string.IsNullOrEmpty(cat.Color))
                    {
                        info.OpenElement(17, "div");
                        info.AddAttribute(18, "style", $"width:{dotSize};height:{dotSize};border-radius:50%;background:{cat.Color};flex-shrink:0;");
                        info.CloseElement();
                    }

                    info.OpenComponent<MudText>(19);
                    info.AddComponentParameter(20, "Typo", Typo.body2);
                    info.AddComponentParameter(21, "Style", dimStyle);
                    info.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, cat.Name)));
                    info.CloseComponent();

                    // A category can show both the "sistema" and the "archivada" chip.
                    if (cat.IsSystem)
                    {
                        info.OpenComponent<MudChip<string>>(24);
                        info.AddComponentParameter(25, "Size", Size.Small);
                        info.AddComponentParameter(26, "Color", Color.Default);
                        info.AddAttribute(27, "ChildContent", (RenderFragment)(chip => chip.AddContent(28, "sistema")));
                        info.CloseComponent();
                    }
                    if (!cat.IsActive)
                    {
                        info.OpenComponent<MudChip<string>>(29);
                        info.AddComponentParameter(30, "Size", Size.Small);
                        info.AddComponentParameter(31, "Color", Color.Info);
                        info.AddAttribute(32, "ChildContent", (RenderFragment)(chip => chip.AddContent(33, "archivada")));
                        info.CloseComponent();
                    }
                }));
                row.CloseComponent();

                // System rows get no action stack, so system categories cannot be edited, archived
                // or deleted from this page.
                if (!cat.IsSystem)
                {
                    row.OpenComponent<MudStack>(34);
                    row.AddComponentParameter(35, "Row", true);
                    row.AddComponentParameter(36, "Spacing", 0);
                    row.AddComponentParameter(37, "Class", "cat-row-actions");
                    row.AddAttribute(38, "ChildContent", (RenderFragment)(actions =>
                    {
                        // Active rows offer add-sub, edit and archive; inactive rows offer
                        // reactivate and delete. Deletion can therefore only be reached for a
                        // category that is already archived.
                        if (cat.IsActive)
                        {
                            RenderActionButton(actions, 39, Icons.Material.Filled.Add, null, "Nueva subcategoria",
                                () => OpenNewSubDialog(cat));
                            RenderActionButton(actions, 40, Icons.Material.Filled.Edit, null, "Editar",
                                () => OpenEditDialog(cat));
                            RenderActionButton(actions, 41, Icons.Material.Outlined.Archive, null, "Archivar",
                                () => ArchiveAsync(cat));
                        }
                        else
                        {
                            RenderActionButton(actions, 42, Icons.Material.Outlined.Unarchive, Color.Primary, "Reactivar",
                                () => ReactivateAsync(cat));
                            // The delete button is red and is the only action without a title.
                            RenderActionButton(actions, 43, Icons.Material.Filled.Delete, Color.Error, null,
                                () => DeleteAsync(cat));
                        }
                    }));
                    row.CloseComponent();
                }
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>
    /// Color and title are added only when given, and the region keeps the inner sequence numbers
    /// local to each button. OnClick wraps the task in an EventCallback tied to this component, so
    /// the page re-renders after the action finishes.
    /// </summary>
    private void RenderActionButton(RenderTreeBuilder builder, int sequence, string icon, Color? color, string? title,
        Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudIconButton>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "Size", Size.Small);
        if (color is not null)
        {
            builder.AddComponentParameter(3, "Color", color.Value);
        }
        if (title is not null)
        {
            builder.AddComponentParameter(4, "title", title);
        }
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
