/*
 * A Blazor page for creating or editing a payee contact, with its render tree built by hand
 * through RenderTreeBuilder. OnInitializedAsync uses the route Id to choose edit mode, loads the
 * payee, marks it archived if inactive, fills the edit model and registers the model's snapshot
 * with the navigation flow service. Saving validates the model and, for new contacts, looks for an
 * archived payee with the same name. If one is found, a warning offers to reactivate it or to
 * create anyway. A successful save, or reactivating the matched contact, disposes the change
 * tracker and calls Flow.Done.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Shared;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace Lansanex.MyFinances.Maui.Pages.Payees;

/// <summary>
/// The first route leaves Id null, so the form creates a contact. The second binds a GUID and
/// switches the page to edit mode.
/// </summary>
[Route("/payees/new")]
[Route("/payees/{Id:guid}/edit")]
public class PayeeForm : ComponentBase
{
    /// <summary>
    /// Stays true until OnInitializedAsync finishes. While true, the render shows only the title,
    /// the heading and a spinner.
    /// </summary>
    private bool _loading = true;
    private string _error = string.Empty;
    /// <summary>
    /// Replaced only when an edit route finds its payee. If the Id matches no payee, this empty
    /// model stays and _isEdit is still true.
    /// </summary>
    private PayeeEditModel _model = new();
    private bool _isEdit;
    private bool _isArchived;
    /// <summary>
    /// Handle returned by Flow.TrackChanges. It is disposed just before Flow.Done after a
    /// successful save or after reactivating the matched archived contact.
    /// </summary>
    private IDisposable? _changes;
    /// <summary>
    /// Set by a save attempt that finds an archived payee with the same name. While non-null, the
    /// warning is rendered and the regular Save button is disabled.
    /// </summary>
    private Payee? _archivedMatch;

    [Parameter] public Guid? Id { get; set; }

    [Inject] private NavigationFlowService Flow { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are constants tied to each source position. Blazor's diff matches frames by
    /// them across renders, so added frames need new unique numbers and existing ones must not be
    /// renumbered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _isEdit ? "Editar" : "Nuevo");
            title.AddMarkupContent(3, " — Personas y empresas — My Finances");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.h5);
        builder.AddComponentParameter(7, "Class", "mb-4");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(heading =>
        {
            heading.AddContent(9, _isEdit ? "Editar" : "Nuevo");
            heading.AddContent(10, " contacto");
        }));
        builder.CloseComponent();

        // Returning here still renders the title and heading but skips the form until loading
        // ends.
        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(11);
            builder.AddComponentParameter(12, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(13);
        builder.AddComponentParameter(14, "Class", "pa-4");
        builder.AddComponentParameter(15, "Elevation", 1);
        builder.AddComponentParameter(16, "Style", "max-width:600px;");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(18);
            paper.AddComponentParameter(19, "Spacing", 3);
            paper.AddAttribute(20, "ChildContent", (RenderFragment)(stack =>
            {
                // For an archived contact, the banner offers reactivation in place or leaving
                // through the flow service.
                if (_isArchived)
                {
                    stack.OpenComponent<MudAlert>(21);
                    stack.AddComponentParameter(22, "Severity", Severity.Info);
                    stack.AddComponentParameter(23, "Icon", Icons.Material.Rounded.Archive);
                    stack.AddAttribute(24, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddMarkupContent(25, " Este contacto esta archivado. Reactivalo para editar. ");
                        alert.OpenComponent<MudStack>(26);
                        alert.AddComponentParameter(27, "Row", true);
                        alert.AddComponentParameter(28, "Spacing", 1);
                        alert.AddComponentParameter(29, "Class", "mt-2");
                        alert.AddAttribute(30, "ChildContent", (RenderFragment)(buttons =>
                        {
                            buttons.OpenComponent<MudButton>(31);
                            buttons.AddComponentParameter(32, "Size", Size.Small);
                            buttons.AddComponentParameter(33, "Color", Color.Primary);
                            buttons.AddComponentParameter(34, "Variant", Variant.Filled);
                            buttons.AddComponentParameter(35, "StartIcon", Icons.Material.Rounded.Unarchive);
                            buttons.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReactivateAndEditAsync));
                            buttons.AddAttribute(37, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(38, " Reactivar ")));
                            buttons.CloseComponent();
                            buttons.AddMarkupContent(39, " ");
                            buttons.OpenComponent<MudButton>(40);
                            buttons.AddComponentParameter(41, "Size", Size.Small);
                            buttons.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flow.Done()));
                            buttons.AddAttribute(43, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(44, " Volver ")));
                            buttons.CloseComponent();
                        }));
                        alert.CloseComponent();
                    }));
                    stack.CloseComponent();
                }

                // A disabled fieldset makes the browser disable the native form controls inside
                // it. This makes an archived contact's fields read-only without passing any flag
                // to PayeeFields.
                stack.OpenElement(45, "fieldset");
                // When the value is false, Blazor omits the boolean attribute entirely, so active
                // contacts get no disabled attribute.
                stack.AddAttribute(46, "disabled", _isArchived);
                stack.AddAttribute(47, "style", "border:none; padding:0; margin:0; min-width:0;");
                stack.OpenComponent<MudStack>(48);
                stack.AddComponentParameter(49, "Spacing", 3);
                stack.AddAttribute(50, "ChildContent", (RenderFragment)(fields =>
                {
                    fields.OpenComponent<PayeeFields>(51);
                    fields.AddComponentParameter(52, "Model", _model);
                    fields.CloseComponent();

                    if (!string.IsNullOrEmpty(_error))
                    {
                        fields.OpenComponent<MudAlert>(53);
                        fields.AddComponentParameter(54, "Severity", Severity.Error);
                        fields.AddAttribute(55, "ChildContent", (RenderFragment)(text => text.AddContent(56, _error)));
                        fields.CloseComponent();
                    }

                    // This shows the duplicate-name warning, whose buttons replace the normal save
                    // path until the user picks one.
                    if (_archivedMatch is not null)
                    {
                        fields.OpenComponent<MudAlert>(57);
                        fields.AddComponentParameter(58, "Severity", Severity.Warning);
                        fields.AddAttribute(59, "ChildContent", (RenderFragment)(alert =>
                        {
                            alert.AddMarkupContent(60, " Ya existe ");
                            alert.OpenElement(61, "strong");
                            alert.AddContent(62, "\"");
                            alert.AddContent(63, _archivedMatch?.DisplayName);
                            alert.AddContent(64, "\"");
                            alert.CloseElement();
                            alert.AddMarkupContent(65, " archivado con un nombre similar. ");
                            alert.OpenComponent<MudStack>(66);
                            alert.AddComponentParameter(67, "Row", true);
                            alert.AddComponentParameter(68, "Spacing", 1);
                            alert.AddComponentParameter(69, "Class", "mt-2");
                            alert.AddAttribute(70, "ChildContent", (RenderFragment)(buttons =>
                            {
                                buttons.OpenComponent<MudButton>(71);
                                buttons.AddComponentParameter(72, "Size", Size.Small);
                                buttons.AddComponentParameter(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReactivateArchivedAsync));
                                buttons.AddAttribute(74, "ChildContent", (RenderFragment)(text => text.AddContent(75, "Reactivar")));
                                buttons.CloseComponent();
                                buttons.AddMarkupContent(76, " ");
                                buttons.OpenComponent<MudButton>(77);
                                buttons.AddComponentParameter(78, "Size", Size.Small);
                                buttons.AddComponentParameter(79, "Color", Color.Primary);
                                buttons.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ProceedAndSaveAsync));
                                buttons.AddAttribute(81, "ChildContent", (RenderFragment)(text => text.AddContent(82, "Crear nuevo")));
                                buttons.CloseComponent();
                            }));
                            alert.CloseComponent();
                        }));
                        fields.CloseComponent();
                    }
                }));
                stack.CloseComponent();
                stack.CloseElement();

                // Archived contacts get no save or cancel actions. The banner's buttons are their
                // only way forward.
                if (!_isArchived)
                {
                    stack.OpenComponent<FormActions>(83);
                    stack.AddComponentParameter(84, "OnSave", EventCallback.Factory.Create(this, SaveAsync));
                    stack.AddComponentParameter(85, "OnCancel", EventCallback.Factory.Create(this, () => Flow.Done()));
                    // While the warning is shown, Save stays disabled, so the user must choose
                    // Reactivar or Crear nuevo.
                    stack.AddComponentParameter(86, "SaveDisabled", _archivedMatch is not null);
                    stack.CloseComponent();
                }
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Edit mode depends only on the route, not on whether the payee was found.
        _isEdit = Id.HasValue;

        if (_isEdit)
        {
            var payee = await UnitOfWork.Payees.GetByIdAsync(Id!.Value);
            if (payee is not null)
            {
                _isArchived = !payee.IsActive;
                _model = await PayeeEditModel.FromPayeeAsync(UnitOfWork, payee);
            }
        }

        _loading = false;
        // Registered after _model has its final value, so change tracking refers to the loaded
        // model and not the empty initial one.
        _changes = Flow.TrackChanges(_model.Snapshot);
    }

    /// <summary>
    /// The payee is reloaded by Id instead of being taken from _model. It stays on the page and
    /// keeps _changes. Clearing _isArchived re-enables the fieldset and brings back FormActions.
    /// </summary>
    private async Task ReactivateAndEditAsync()
    {
        if (!Id.HasValue) return;

        var payee = await UnitOfWork.Payees.GetByIdAsync(Id.Value);
        if (payee is null) return;

        await PayeeEditModel.ReactivateAsync(UnitOfWork, payee);
        _isArchived = false;

        Snackbar.Add($"\"{payee.DisplayName}\" reactivado. Ya podes editarlo.", Severity.Success);
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        // Errors and warnings from an earlier attempt are cleared first, so each attempt shows
        // only its own outcome.
        _error = string.Empty;
        _archivedMatch = null;

        var validationError = _model.Validate();
        if (validationError is not null)
        {
            _error = validationError;
            return;
        }

        // Only new contacts are checked. A same-name match that is still active does not block the
        // save and falls through to DoSaveAsync.
        if (!_isEdit)
        {
            var archived = await _model.FindSameNameAsync(UnitOfWork);
            if (archived is not null && !archived.IsActive)
            {
                _archivedMatch = archived;
                return;
            }
        }

        await DoSaveAsync();
    }

    /// <summary>
    /// Handler for "Crear nuevo": the fields stay editable under the warning, so validation runs
    /// again, and the name check lets through only the archived contact the warning named.
    /// </summary>
    private async Task ProceedAndSaveAsync()
    {
        // The match is captured before it is cleared, so the check below can let through only the
        // contact the user was warned about.
        var shown = _archivedMatch;
        _archivedMatch = null;
        _error = _model.Validate() ?? string.Empty;
        if (_error.Length > 0) return;

        var archived = await _model.FindSameNameAsync(UnitOfWork);
        // Example: the warning named archived contact A, and the user then edits the name so it
        // matches archived contact B. B's Id differs from A's, so the warning comes back naming B
        // instead of saving.
        if (archived is not null && !archived.IsActive && archived.Id != shown?.Id)
        {
            _archivedMatch = archived;
            return;
        }
        await DoSaveAsync();
    }

    private async Task ReactivateArchivedAsync()
    {
        // This guards against a click after the warning was cleared by another attempt.
        if (_archivedMatch is null) return;

        await PayeeEditModel.ReactivateAsync(UnitOfWork, _archivedMatch);
        Snackbar.Add($"\"{_archivedMatch.DisplayName}\" reactivado.", Severity.Success);
        // Tracking is disposed before Flow.Done, so leaving is not treated as leaving unsaved
        // changes. No new contact is created on this path.
        _changes?.Dispose();
        Flow.Done();
    }

    private async Task DoSaveAsync()
    {
        try
        {
            // In edit mode Id is non-null because _isEdit was set from Id.HasValue.
            if (_isEdit)
            {
                var result = await _model.UpdateAsync(UnitOfWork, Id!.Value);
                // A null update result returns with no snackbar, no error text, and the page still
                // open.
                if (result is null) return;
            }
            else
            {
                await _model.CreateAsync(UnitOfWork);
            }

            Snackbar.Add(_isEdit ? "Contacto actualizado." : "Contacto creado.", Severity.Success);
            _changes?.Dispose();
            Flow.Done();
        }
        catch (Exception ex)
        {
            // Any exception from update or create becomes the message in the red alert, and the
            // user stays on the form with the entered values.
            _error = ex.Message;
        }
    }
}
