using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Maui.Pages.Institutions;
using Lansanex.MyFinances.Maui.Pages.Payees;
using Lansanex.MyFinances.Maui.Pages.Settings;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Shared;

/// <summary>
/// Atajos para abrir los diálogos de alta rápida de comercio/persona, categoría y
/// institución desde cualquier selector. Devuelven el resultado del diálogo,
/// o null si el usuario cancela.
/// El selector que los usa queda responsable de asignar el valor elegido al modelo
/// del formulario que ya esté editando.
/// </summary>
public static class QuickCreate
{
    /// <summary>
    /// Shared by every quick dialog so they all open at the same small, full-width size; changing
    /// it changes all four.
    /// </summary>
    private static readonly DialogOptions Options = new()
    {
        MaxWidth = MaxWidth.Small,
        FullWidth = true,
    };

    public static async Task<Payee?> PayeeAsync(IDialogService dialogs, string? search,
        PayeeType? defaultType = null, PayeeType? forcedType = null)
    {
        var parameters = new DialogParameters<QuickPayeeDialog>
        {
            { x => x.InitialName, search },
            { x => x.InitialType, forcedType ?? defaultType ?? PayeeType.Business },
            { x => x.LockType, forcedType is not null },
        };
        var dialog = await dialogs.ShowAsync<QuickPayeeDialog>("Nuevo comercio / persona", parameters, Options);
        var result = await dialog.Result;
        // The pattern match yields null both on cancel and when the dialog closes with data that
        // is not a Payee, so callers cannot tell the two apart.
        return result is { Canceled: false, Data: Payee payee } ? payee : null;
    }

    /// <summary>
    /// Returns the edited Payee from the dialog's result, or null on cancel; the caller must
    /// replace its own copy with it.
    /// </summary>
    public static async Task<Payee?> EditPayeeAsync(IDialogService dialogs, Payee payee)
    {
        var parameters = new DialogParameters<QuickPayeeDialog>
        {
            { x => x.EditingPayee, payee },
        };
        var dialog = await dialogs.ShowAsync<QuickPayeeDialog>("Editar comercio / persona", parameters, Options);
        var result = await dialog.Result;
        return result is { Canceled: false, Data: Payee edited } ? edited : null;
    }

    /// <summary>
    /// Abre el alta rápida de categoría con el nombre inicial indicado. Recibe la
    /// lista completa de categorías. Devuelve
    /// el id de la categoría creada, o null si el usuario cancela.
    /// </summary>
    public static async Task<Guid?> CategoryAsync(IDialogService dialogs, List<Category> allCategories, string initialName)
    {
        // EditingCategory and InitialParentId are passed as null explicitly so the form opens as a
        // new top-level category, not an edit.
        var parameters = new DialogParameters<CategoryFormDialog>
        {
            { x => x.EditingCategory, null },
            { x => x.InitialParentId, null },
            { x => x.AllCategories, allCategories },
            { x => x.InitialName, initialName },
            { x => x.QuickCreate, true },
        };
        var dialog = await dialogs.ShowAsync<CategoryFormDialog>("Nueva categoria", parameters, Options);
        var result = await dialog.Result;
        // Unlike the others this returns only the new category's Guid, because the dialog's result
        // data is the id, not the entity.
        return result is { Canceled: false, Data: Guid id } ? id : null;
    }

    public static async Task<Institution?> InstitutionAsync(IDialogService dialogs)
    {
        // No parameters are passed, so the institution dialog always opens empty.
        var dialog = await dialogs.ShowAsync<QuickInstitutionDialog>("Nueva institución", Options);
        var result = await dialog.Result;
        return result is { Canceled: false, Data: Institution inst } ? inst : null;
    }
}
