using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Pages.Institutions;

/// <summary>
/// Quick-create dialog for an institution. It closes with the chosen Institution as the result,
/// which can be a new one, an active one with the same name or a reactivated archived one.
/// </summary>
public class QuickInstitutionDialog : ComponentBase
{
    /// <summary>
    /// This model is handed to InstitutionFields, so the values the user types land here, and
    /// SaveAsync validates and saves from it.
    /// </summary>
    private readonly InstitutionEditModel _model = new();
    /// <summary>
    /// An empty string means there is no error, and the warning alert is rendered only while this
    /// value is non-empty.
    /// </summary>
    private string _error = string.Empty;

    /// <summary>Institución archivada con un nombre similar.</summary>
    private Institution? _archivedMatch;

    /// <summary>
    /// The render tree is written by hand. The sequence numbers are fixed per call site and must
    /// not change between renders, so insert new frames with unused numbers instead of renumbering.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudDialog>(0);
        __builder.AddAttribute(1, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<MudBlazor.MudStack>(2);
            __builder2.AddComponentParameter(3, "Spacing", 3);
            __builder2.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<Lansanex.MyFinances.Maui.Pages.Institutions.InstitutionFields>(5);
                __builder3.AddComponentParameter(6, "Model", _model);
                // Only the basic fields are shown here, because quick creation skips the extras.
                __builder3.AddComponentParameter(7, "CollapseExtras", true);
                __builder3.CloseComponent();
                if (!string.IsNullOrEmpty(_error))
                {
                    __builder3.OpenComponent<MudBlazor.MudAlert>(8);
                    __builder3.AddComponentParameter(9, "Severity", MudBlazor.Severity.Warning);
                    __builder3.AddComponentParameter(10, "Dense", true);
                    __builder3.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddContent(12, _error);
                    }));
                    __builder3.CloseComponent();
                }
                // This alert takes the place of a plain save once SaveAsync finds an archived
                // match. Its two buttons let the user choose between reviving the archived
                // institution and creating a separate one.
                if (_archivedMatch is not null)
                {
                    __builder3.OpenComponent<MudBlazor.MudAlert>(13);
                    __builder3.AddComponentParameter(14, "Severity", MudBlazor.Severity.Warning);
                    __builder3.AddComponentParameter(15, "Dense", true);
                    __builder3.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddMarkupContent(17, "\n                    Ya existe ");
                        __builder4.OpenElement(18, "strong");
                        __builder4.AddContent(19, "\"");
                        __builder4.AddContent(20, _archivedMatch.Name);
                        __builder4.AddContent(21, "\"");
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(22, " archivada con un nombre similar.\n                    ");
                        __builder4.OpenComponent<MudBlazor.MudStack>(23);
                        __builder4.AddComponentParameter(24, "Row", true);
                        __builder4.AddComponentParameter(25, "Spacing", 1);
                        __builder4.AddComponentParameter(26, "Class", "mt-2");
                        __builder4.AddAttribute(27, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                        {
                            __builder5.OpenComponent<MudBlazor.MudButton>(28);
                            __builder5.AddComponentParameter(29, "Size", MudBlazor.Size.Small);
                            __builder5.AddComponentParameter(30, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(ReactivateArchivedAsync)));
                            __builder5.AddAttribute(31, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                            {
                                __builder6.AddContent(32, "Reactivar");
                            }));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(33, "\n                        ");
                            __builder5.OpenComponent<MudBlazor.MudButton>(34);
                            __builder5.AddComponentParameter(35, "Size", MudBlazor.Size.Small);
                            __builder5.AddComponentParameter(36, "Color", MudBlazor.Color.Primary);
                            // "Crear nueva" calls CreateAsync directly and skips the same-name
                            // lookup. Going through SaveAsync would find the archived match again
                            // and never create anything.
                            __builder5.AddComponentParameter(37, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(CreateAsync)));
                            __builder5.AddAttribute(38, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                            {
                                __builder6.AddContent(39, "Crear nueva");
                            }));
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(40, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<MudBlazor.MudButton>(41);
            __builder2.AddComponentParameter(42, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Cancel)));
            __builder2.AddAttribute(43, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddContent(44, "Cancelar");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(45, "\n        ");
            __builder2.OpenComponent<MudBlazor.MudButton>(46);
            __builder2.AddComponentParameter(47, "Color", MudBlazor.Color.Primary);
            __builder2.AddComponentParameter(48, "Variant", MudBlazor.Variant.Filled);
            __builder2.AddComponentParameter(49, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(SaveAsync)));
            // Once an archived match is shown, the main button stays disabled, so the only ways
            // forward are the alert's buttons or Cancelar.
            __builder2.AddComponentParameter(50, "Disabled", _archivedMatch is not null);
            __builder2.AddAttribute(51, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddContent(52, "Crear");
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    private async Task SaveAsync()
    {
        // The previous error is cleared so it does not remain visible after a retry that gets
        // further.
        _error = string.Empty;
        // A non-null result is the validation message. When it is set, nothing is looked up or
        // written.
        var invalid = _model.Validate();
        if (invalid is not null) { _error = invalid; return; }

        var sameName = await _model.FindSameNameAsync(UnitOfWork);
        // Reusing an active institution with the same name keeps duplicates from being created.
        // The dialog closes with the existing entity as if it had been created.
        if (sameName is not null && sameName.IsActive)
        {
            // Matcheo directo → selecciona la existente, no duplica.
            Snackbar.Add($"\"{sameName.Name}\" ya existía: quedó elegida.", Severity.Info);
            MudDialog.Close(DialogResult.Ok(sameName));
            return;
        }
        // The match is archived at this point. It is kept to show the reactivate-or-create choice,
        // and the dialog stays open.
        if (sameName is not null)
        {
            // Archivada con nombre similar → muestra el alert con el botón Reactivar.
            _archivedMatch = sameName;
            return;
        }

        await CreateAsync();
    }

    private async Task CreateAsync()
    {
        try
        {
            // Any failure leaves the dialog open and shows the innermost exception message.
            // Database errors are often wrapped, and the base exception holds the readable cause.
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
        // This guard matters only if the handler fires when no match is set, because the button
        // exists only while _archivedMatch is set.
        if (_archivedMatch is null)
        {
            return;
        }

        // Exceptions are not caught here, unlike in CreateAsync, so a failed reactivation
        // propagates out of the click handler.
        await InstitutionEditModel.ReactivateAsync(UnitOfWork, _archivedMatch);
        Snackbar.Add($"\"{_archivedMatch.Name}\" reactivada.", Severity.Success);
        MudDialog.Close(DialogResult.Ok(_archivedMatch));
    }

    private void Cancel() => MudDialog.Cancel();

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IUnitOfWork UnitOfWork { get; set; } = null!;
}
