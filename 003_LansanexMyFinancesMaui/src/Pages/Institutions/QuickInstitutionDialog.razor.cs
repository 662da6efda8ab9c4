/*
 * Provides a compact dialog, built as a hand-written render tree, for creating an institution from
 * an InstitutionEditModel that InstitutionFields edits. Saving first validates, then looks up an
 * existing institution with the same name. An active match is returned as the dialog result
 * instead of a duplicate. An archived match is kept in _archivedMatch, which shows an alert
 * offering Reactivar or Crear nueva and disables the main Crear button. Otherwise a new record is
 * created through IUnitOfWork. Validation or creation errors stay in _error and render as a
 * warning alert while the dialog remains open.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Institutions;

public class QuickInstitutionDialog : ComponentBase
{
    /// <summary>
    /// Lives as long as the dialog; InstitutionFields binds to this same instance, so what the user
    /// types is exactly what SaveAsync validates and creates.
    /// </summary>
    private readonly InstitutionEditModel _model = new();
    /// <summary>
    /// An empty string means no error alert is rendered; it holds either a validation message or
    /// the innermost message of a failed create.
    /// </summary>
    private string _error = string.Empty;

    /// <summary>Institución archivada con un nombre similar.</summary>
    private Institution? _archivedMatch;

    /// <summary>
    /// Sequence numbers are fixed literals per source position so that diffing matches frames
    /// across renders; the two optional alerts appear or vanish on each render depending on _error
    /// and _archivedMatch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(2);
            content.AddComponentParameter(3, "Spacing", 3);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<InstitutionFields>(5);
                stack.AddComponentParameter(6, "Model", _model);
                stack.AddComponentParameter(7, "CollapseExtras", true);
                stack.CloseComponent();
                if (!string.IsNullOrEmpty(_error))
                {
                    stack.OpenComponent<MudAlert>(8);
                    stack.AddComponentParameter(9, "Severity", Severity.Warning);
                    stack.AddComponentParameter(10, "Dense", true);
                    stack.AddAttribute(11, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddContent(12, _error);
                    }));
                    stack.CloseComponent();
                }
                if (_archivedMatch is not null)
                {
                    stack.OpenComponent<MudAlert>(13);
                    stack.AddComponentParameter(14, "Severity", Severity.Warning);
                    stack.AddComponentParameter(15, "Dense", true);
                    stack.AddAttribute(16, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddMarkupContent(17, "\n                    Ya existe ");
                        alert.OpenElement(18, "strong");
                        alert.AddContent(19, "\"");
                        alert.AddContent(20, _archivedMatch.Name);
                        alert.AddContent(21, "\"");
                        alert.CloseElement();
                        alert.AddMarkupContent(22, " archivada con un nombre similar.\n                    ");
                        alert.OpenComponent<MudStack>(23);
                        alert.AddComponentParameter(24, "Row", true);
                        alert.AddComponentParameter(25, "Spacing", 1);
                        alert.AddComponentParameter(26, "Class", "mt-2");
                        alert.AddAttribute(27, "ChildContent", (RenderFragment)(buttons =>
                        {
                            buttons.OpenComponent<MudButton>(28);
                            buttons.AddComponentParameter(29, "Size", Size.Small);
                            // Reactivar reuses the archived record, while Crear nueva calls
                            // CreateAsync directly and so skips the same-name check that led to
                            // this alert.
                            buttons.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReactivateArchivedAsync));
                            buttons.AddAttribute(31, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(32, "Reactivar");
                            }));
                            buttons.CloseComponent();
                            buttons.AddMarkupContent(33, "\n                        ");
                            buttons.OpenComponent<MudButton>(34);
                            buttons.AddComponentParameter(35, "Size", Size.Small);
                            buttons.AddComponentParameter(36, "Color", Color.Primary);
                            buttons.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
                            buttons.AddAttribute(38, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(39, "Crear nueva");
                            }));
                            buttons.CloseComponent();
                        }));
                        alert.CloseComponent();
                    }));
                    stack.CloseComponent();
                }
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(40, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(41);
            actions.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(43, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(44, "Cancelar");
            }));
            actions.CloseComponent();
            actions.AddMarkupContent(45, "\n        ");
            actions.OpenComponent<MudButton>(46);
            actions.AddComponentParameter(47, "Color", Color.Primary);
            actions.AddComponentParameter(48, "Variant", Variant.Filled);
            actions.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // While an archived match is pending, the main button is disabled, so the user has to
            // decide through the alert's two buttons.
            actions.AddComponentParameter(50, "Disabled", _archivedMatch is not null);
            actions.AddAttribute(51, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(52, "Crear");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog; Close and Cancel on it hand the result back to
    /// whatever opened this dialog.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    private async Task SaveAsync()
    {
        // Cleared first so that an earlier message does not linger when this attempt succeeds or
        // fails for a different reason.
        _error = string.Empty;
        var invalid = _model.Validate();
        // Validate returns a message for invalid input or null for valid input; a message stops
        // the save here, before any lookup in storage.
        if (invalid is not null) { _error = invalid; return; }

        // The lookup result picks the path: an active match is reused, an inactive one triggers
        // the archived prompt, and null falls through to creation.
        var sameName = await _model.FindSameNameAsync(UnitOfWork);
        if (sameName is not null && sameName.IsActive)
        {
            // Matcheo directo → selecciona la existente, no duplica.
            Snackbar.Add($"\"{sameName.Name}\" ya existía: quedó elegida.", Severity.Info);
            MudDialog.Close(DialogResult.Ok(sameName));
            return;
        }
        if (sameName is not null)
        {
            // Archivada con nombre similar → muestra el alert con el botón Reactivar.
            _archivedMatch = sameName;
            return;
        }

        // Reached only when no institution with the same name exists.
        await CreateAsync();
    }

    private async Task CreateAsync()
    {
        try
        {
            // Any exception is caught; GetBaseException unwraps nested inner exceptions, so for a
            // storage error wrapped in an outer exception the innermost message is shown and the
            // dialog stays open for correction.
            var created = await _model.CreateAsync(UnitOfWork);
            MudDialog.Close(DialogResult.Ok(created));
        }
        catch (Exception ex)
        {
            _error = ex.GetBaseException().Message;
        }
    }

    private async Task ReactivateArchivedAsync()
    {
        // Returns without action when no archived match is pending.
        if (_archivedMatch is null)
        {
            return;
        }

        // The archived entity itself is passed in and, after reactivation, returned as the dialog
        // result, so the caller receives the existing record rather than a new one.
        await InstitutionEditModel.ReactivateAsync(UnitOfWork, _archivedMatch);
        Snackbar.Add($"\"{_archivedMatch.Name}\" reactivada.", Severity.Success);
        MudDialog.Close(DialogResult.Ok(_archivedMatch));
    }

    /// <summary>
    /// Closes the dialog as canceled, so the caller receives no institution.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Assigned by dependency injection before any handler runs; null! only satisfies nullable
    /// analysis.
    /// </summary>
    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IUnitOfWork UnitOfWork { get; set; } = null!;
}
