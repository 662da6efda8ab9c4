/*
 * Backs a page that creates or edits an institution through the unit of work. On init it loads the
 * record when an Id is given, flags it if archived, and starts change tracking on a snapshot of
 * the model. Saving validates first. When creating, a same-named archived institution pauses the
 * save so the user can reactivate it or proceed anyway. Paths that finish dispose the tracker,
 * then call Flow.Done.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Maui.Services;
using MudBlazor;
using Lansanex.MyFinances.Maui.Shared;

namespace Lansanex.MyFinances.Maui.Pages.Institutions;

public partial class InstitutionForm
{
    [Inject] private NavigationFlowService Flow { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = default!;

    [Parameter] public Guid? Id { get; set; }

    private bool _loading = true;
    private string _error = string.Empty;
    private InstitutionEditModel _model = new();
    private bool _isEdit;
    private bool _isArchived;
    /// <summary>
    /// Disposed only just before Flow.Done. ReactivateAndEditAsync leaves it active.
    /// </summary>
    private IDisposable? _changes;
    private Institution? _archivedMatch;

    protected override async Task OnInitializedAsync()
    {
        _isEdit = Id.HasValue;
        if (_isEdit)
        {
            // If no institution matches, the default empty model stays and _isEdit remains true.
            var inst = await UnitOfWork.Institutions.GetByIdAsync(Id!.Value);
            if (inst is not null)
            {
                _model = InstitutionEditModel.FromInstitution(inst);
                _isArchived = !inst.IsActive;
            }
        }
        _loading = false;
        // The lambda reads the _model field each time it runs, so it sees the loaded model.
        _changes = Flow.TrackChanges(() => _model.Snapshot());
    }

    private async Task ReactivateAndEditAsync()
    {
        if (!Id.HasValue) return;
        var inst = await UnitOfWork.Institutions.GetByIdAsync(Id.Value);
        if (inst is null) return;
        await InstitutionEditModel.ReactivateAsync(UnitOfWork, inst);
        _isArchived = false;
        Snackbar.Add($"\"{inst.Name}\" reactivada. Ya podes editarla.", Severity.Success);
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        _error = string.Empty;
        // Cleared on every attempt, so any earlier reactivate-or-proceed prompt disappears until
        // the name check finds a match again.
        _archivedMatch = null;

        var validationError = _model.Validate();
        if (validationError is not null)
        {
            _error = validationError;
            return;
        }

        if (!_isEdit)
        {
            var archived = await _model.FindSameNameAsync(UnitOfWork);
            // Only an inactive match interrupts. An active same-named institution falls through to
            // DoSaveAsync.
            if (archived is not null && !archived.IsActive)
            {
                _archivedMatch = archived;
                return;
            }
        }

        await DoSaveAsync();
    }

    private async Task ProceedAndSaveAsync()
    {
        _archivedMatch = null;
        await DoSaveAsync();
    }

    private async Task ReactivateArchivedAsync()
    {
        if (_archivedMatch is null) return;
        await InstitutionEditModel.ReactivateAsync(UnitOfWork, _archivedMatch);
        Snackbar.Add($"\"{_archivedMatch.Name}\" reactivada.", Severity.Success);
        _changes?.Dispose();
        Flow.Done();
    }

    private async Task DoSaveAsync()
    {
        try
        {
            if (_isEdit)
            {
                var inst = await _model.UpdateAsync(UnitOfWork, Id!.Value);
                // A null result returns with no message and no Done, leaving the form open.
                if (inst is null) return;
            }
            else
            {
                await _model.CreateAsync(UnitOfWork);
            }

            Snackbar.Add(_isEdit ? "Institución actualizada." : "Institución creada.", Severity.Success);
            _changes?.Dispose();
            Flow.Done();
        }
        catch (Exception ex)
        {
            // Any exception from create or update is shown in the form, and navigation does not
            // happen.
            _error = ex.Message;
        }
    }
}
