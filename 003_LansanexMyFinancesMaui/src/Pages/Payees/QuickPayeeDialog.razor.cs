/*
 * Implements a MudBlazor dialog for quickly creating or editing a payee, with its render tree
 * built by hand in C#. On initialization it fills a PayeeEditModel, either from EditingPayee or
 * from InitialName and InitialType. The main button validates the form, then updates when editing
 * or checks for an existing payee with the same name when creating. An active match is returned as
 * the dialog result without creating anything. An archived match shows an alert offering to
 * reactivate it or create a new one. Every successful path closes the dialog with the payee, while
 * errors stay open as an alert held in _error.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Payees;

/// <summary>
/// Diálogo de alta RÁPIDA o edición de un comercio / persona. Crear: los
/// despliegues extra quedan colapsados y cerrados. Editar
/// (<see cref="EditingPayee"/>): mismo cuerpo con los despliegues abiertos.
/// </summary>
public class QuickPayeeDialog : ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>Nombre con el que arranca la búsqueda que lo abrió.</summary>
    [Parameter]
    public string? InitialName { get; set; }

    /// <summary>Tipo preseleccionado (el predeterminado del contexto).</summary>
    [Parameter]
    public PayeeType InitialType { get; set; } = PayeeType.Other;

    /// <summary>El tipo queda fijo en <see cref="InitialType"/> (no se puede cambiar).</summary>
    [Parameter]
    public bool LockType { get; set; }

    /// <summary>Si se pasa, el diálogo edita ese comercio / persona.</summary>
    [Parameter]
    public Payee? EditingPayee { get; set; }

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IUnitOfWork UnitOfWork { get; set; } = default!;

    /// <summary>
    /// The model is replaced in OnInitializedAsync. This initial instance gives PayeeFields a model
    /// for any render that happens while that method is still awaiting.
    /// </summary>
    private PayeeEditModel _model = new();
    /// <summary>
    /// Empty means no alert is shown. It holds a validation message, the not-found message or an
    /// exception's base message.
    /// </summary>
    private string _error = string.Empty;
    /// <summary>
    /// Set only by SaveAsync on the create path when the same-name match is archived. While it is
    /// non-null, the reactivate alert is shown and the Crear button is disabled.
    /// </summary>
    private Payee? _archivedMatch;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must stay literal constants so the diff can match frames between
        // renders. 41 is used for the actions slot, 34 for LockType, and 46 is unused.
        builder.OpenComponent<MudDialog>(0);
        // Content and actions are passed as method delegates, so each render rebuilds them from
        // the current _error, _archivedMatch and _model.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(41, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder content)
    {
        content.OpenComponent<MudStack>(2);
        content.AddComponentParameter(3, "Spacing", 3);
        content.AddAttribute(4, "ChildContent", (RenderFragment)BuildDialogBody);
        content.CloseComponent();
    }

    private void BuildDialogBody(RenderTreeBuilder body)
    {
        body.OpenComponent<PayeeFields>(5);
        body.AddComponentParameter(6, "Model", _model);
        body.AddComponentParameter(7, "CollapseExtras", true);
        // Extras are collapsible in both modes and start expanded only when editing, matching the
        // summary's create/edit split.
        body.AddComponentParameter(8, "ExpandExtras", EditingPayee != null);
        body.AddComponentParameter(34, "LockType", LockType);
        body.CloseComponent();

        if (!string.IsNullOrEmpty(_error))
        {
            body.OpenComponent<MudAlert>(9);
            body.AddComponentParameter(10, "Severity", Severity.Warning);
            body.AddComponentParameter(11, "Dense", true);
            body.AddAttribute(12, "ChildContent",
                (RenderFragment)(alert => alert.AddContent(13, _error)));
            body.CloseComponent();
        }

        if (_archivedMatch != null)
        {
            body.OpenComponent<MudAlert>(14);
            body.AddComponentParameter(15, "Severity", Severity.Warning);
            body.AddComponentParameter(16, "Dense", true);
            body.AddAttribute(17, "ChildContent", (RenderFragment)BuildArchivedMatchAlert);
            body.CloseComponent();
        }
    }

    private void BuildArchivedMatchAlert(RenderTreeBuilder alert)
    {
        alert.AddMarkupContent(18, "Ya existe ");
        alert.OpenElement(19, "strong");
        alert.AddContent(20, "\"");
        // The null-conditional only guards the type; this fragment is rendered only when
        // _archivedMatch is non-null.
        alert.AddContent(21, _archivedMatch?.DisplayName);
        alert.AddContent(22, "\"");
        alert.CloseElement();
        alert.AddMarkupContent(23, " archivado con un nombre similar.");

        alert.OpenComponent<MudStack>(24);
        alert.AddComponentParameter(25, "Row", true);
        alert.AddComponentParameter(26, "Spacing", 1);
        alert.AddComponentParameter(27, "Class", "mt-2");
        alert.AddAttribute(28, "ChildContent", (RenderFragment)(buttons =>
        {
            buttons.OpenComponent<MudButton>(29);
            buttons.AddComponentParameter(30, "Size", Size.Small);
            buttons.AddComponentParameter(31, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, ReactivateArchivedAsync));
            buttons.AddAttribute(32, "ChildContent",
                (RenderFragment)(label => label.AddContent(33, "Reactivar")));
            buttons.CloseComponent();

            buttons.OpenComponent<MudButton>(35);
            buttons.AddComponentParameter(36, "Size", Size.Small);
            buttons.AddComponentParameter(37, "Color", Color.Primary);
            // The "Crear nuevo" button calls CreateAsync directly, skipping the same-name lookup,
            // so a new payee is created alongside the archived one.
            buttons.AddComponentParameter(38, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
            buttons.AddAttribute(39, "ChildContent",
                (RenderFragment)(label => label.AddContent(40, "Crear nuevo")));
            buttons.CloseComponent();
        }));
        alert.CloseComponent();
    }

    private void BuildDialogActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(42);
        actions.AddComponentParameter(43, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        actions.AddAttribute(44, "ChildContent",
            (RenderFragment)(label => label.AddContent(45, "Cancelar")));
        actions.CloseComponent();

        actions.OpenComponent<MudButton>(47);
        actions.AddComponentParameter(48, "Color", Color.Primary);
        actions.AddComponentParameter(49, "Variant", Variant.Filled);
        actions.AddComponentParameter(50, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // This forces a choice through the alert's buttons or Cancel once an archived match is
        // found. Pressing Crear again would just find the same match.
        actions.AddComponentParameter(51, "Disabled", _archivedMatch != null);
        actions.AddAttribute(52, "ChildContent",
            (RenderFragment)(label => label.AddContent(53, EditingPayee == null ? "Crear" : "Guardar")));
        actions.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // When creating, a null InitialName becomes an empty DisplayName, for example "  Café "
        // becomes "Café". InitialType seeds the type, which PayeeFields may lock through LockType.
        _model = EditingPayee != null
            ? await PayeeEditModel.FromPayeeAsync(UnitOfWork, EditingPayee)
            : new PayeeEditModel
            {
                DisplayName = InitialName?.Trim() ?? string.Empty,
                Type = InitialType,
            };
    }

    private async Task SaveAsync()
    {
        // The previous message is cleared first, so a retry that succeeds or fails differently
        // does not show stale text.
        _error = string.Empty;
        var validationError = _model.Validate();
        if (validationError != null)
        {
            _error = validationError;
            return;
        }

        // Editing goes straight to the update, and the same-name lookup runs only when creating.
        if (EditingPayee != null)
        {
            await UpdateAsync(EditingPayee.Id);
            return;
        }

        var sameName = await _model.FindSameNameAsync(UnitOfWork);
        // Reusing an active payee with the same name avoids a duplicate. The dialog returns that
        // existing entity as if it had just been created.
        if (sameName != null && sameName.IsActive)
        {
            // Nombre único vivo: reutilizarlo en vez de duplicar.
            Snackbar.Add($"\"{sameName.DisplayName}\" ya existía: quedó elegido.", Severity.Info);
            MudDialog.Close(DialogResult.Ok(sameName));
            return;
        }

        // Nothing is saved here. The handler only sets state, and the re-render that Blazor
        // performs after the event callback shows the alert.
        if (sameName != null)
        {
            // Coincide un comercio archivado: ofrecer reactivarlo.
            _archivedMatch = sameName;
            return;
        }

        await CreateAsync();
    }

    private async Task CreateAsync()
    {
        try
        {
            var payee = await _model.CreateAsync(UnitOfWork);
            MudDialog.Close(DialogResult.Ok(payee));
        }
        catch (Exception ex)
        {
            // GetBaseException gives the innermost exception, so a wrapped persistence error shows
            // its root message.
            _error = ex.GetBaseException().Message;
        }
    }

    private async Task UpdateAsync(Guid id)
    {
        try
        {
            var payee = await _model.UpdateAsync(UnitOfWork, id);
            // A null result is treated as the payee having been removed since the dialog opened.
            // The dialog stays open with the message.
            if (payee == null)
            {
                _error = "El comercio / persona ya no existe.";
                return;
            }

            Snackbar.Add($"\"{payee.DisplayName}\" actualizado.", Severity.Success);
            MudDialog.Close(DialogResult.Ok(payee));
        }
        catch (Exception ex)
        {
            _error = ex.GetBaseException().Message;
        }
    }

    private async Task ReactivateArchivedAsync()
    {
        if (_archivedMatch == null)
        {
            return;
        }

        // Reactivates the archived payee and returns that same instance as the result, so the
        // caller receives a payee it can select directly.
        await PayeeEditModel.ReactivateAsync(UnitOfWork, _archivedMatch);
        Snackbar.Add($"\"{_archivedMatch.DisplayName}\" reactivado.", Severity.Success);
        MudDialog.Close(DialogResult.Ok(_archivedMatch));
    }

    /// <summary>
    /// Closes the dialog as canceled, so the caller gets no payee.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
