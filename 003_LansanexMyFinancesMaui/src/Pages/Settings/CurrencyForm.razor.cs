/*
 * Form component that creates a currency or, when Id is set, loads and edits an existing one.
 * OnInitializedAsync fills the private fields from the stored currency and registers Snapshot with
 * Flow for change tracking. SaveAsync validates those fields, checks the code for clashes among
 * inactive and deleted rows too, then updates or adds the entity and commits through UnitOfWork.
 * ReactivateAndEditAsync switches an archived currency back to active so it can be edited.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Pages.Settings;

/// <summary>
/// Formulario de alta/edición de una moneda del catálogo.
/// </summary>
public partial class CurrencyForm : ComponentBase
{
    [Parameter] public Guid? Id { get; set; }

    /// <summary>
    /// Fixed from Id at initialization; it decides between update and insert in SaveAsync and
    /// whether the duplicate check excludes the currency's own row.
    /// </summary>
    private bool _isEdit;
    private bool _loading = true;
    private string _error = string.Empty;

    private string _code = string.Empty;
    private string _name = string.Empty;
    private string _symbol = string.Empty;
    private int _decimalPlaces = 2;
    private bool _isArchived;
    private bool _isCrypto;
    private IDisposable? _changes;

    protected override async Task OnInitializedAsync()
    {
        _isEdit = Id.HasValue;

        if (_isEdit)
        {
            var c = await UnitOfWork.Currencies.GetByIdAsync(Id!.Value);
            // If no currency matches Id, the fields keep their defaults while the form stays in
            // edit mode.
            if (c is not null)
            {
                // Archived means inactive, so the stored flag is inverted to decide whether
                // reactivation is offered.
                _isArchived = !c.IsActive;
                _code = c.Code;
                _name = c.Name;
                _symbol = c.Symbol;
                _isCrypto = c.IsCrypto;
                _decimalPlaces = c.DecimalPlaces;
            }
        }

        _loading = false;
        // Registered only after the fields are loaded; the returned handle is disposed after a
        // successful save.
        _changes = Flow.TrackChanges(Snapshot);
    }

    /// <summary>
    /// Archive state is left out of the snapshot, so reactivating alone does not alter it.
    /// </summary>
    private string Snapshot() => FormSnapshot.Of(
        _code, _name, _symbol, _isCrypto, _decimalPlaces);

    /// <summary>Reactiva una moneda archivada (revierte el soft-delete) e
    /// habilita la edición — sin pasar por "Nueva" y chocar con la unicidad
    /// del código.</summary>
    private async Task ReactivateAndEditAsync()
    {
        if (!Id.HasValue) return;

        var currency = await UnitOfWork.Currencies.GetByIdAsync(Id.Value);
        if (currency is null) return;

        // Only IsActive is changed and saved here; values typed into the form are not written
        // until SaveAsync.
        currency.IsActive = true;
        UnitOfWork.Currencies.Update(currency);
        await UnitOfWork.SaveChangesAsync();

        _isArchived = false;
        Snackbar.Add(
            $"\"{currency.Code}\" reactivada. Ya podes editarla.",
            Severity.Success);
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        _error = string.Empty;

        // Validaciones de forma
        if (string.IsNullOrWhiteSpace(_code))
        {
            _error = "El codigo es obligatorio.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_name))
        {
            _error = "El nombre es obligatorio.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_symbol))
        {
            _error = "El simbolo es obligatorio.";
            return;
        }
        // Inclusive range: 8 passes, while 9 or -1 is rejected.
        if (_decimalPlaces < 0 || _decimalPlaces > 8)
        {
            _error = "La cantidad de decimales debe estar entre 0 y 8.";
            return;
        }

        // Codes are stored trimmed and upper-cased, e.g. " usd " becomes "USD", and the clash
        // search uses this same normalized form.
        var codeUpper = _code.Trim().ToUpperInvariant();

        // El código se busca ignorando el filtro de soft-delete para dar un
        // mensaje accionable cuando ya existe una moneda inactiva (o eliminada)
        // con ese código.
        var existing = (await UnitOfWork.Currencies.FindIgnoringFiltersAsync(c => c.Code == codeUpper && !c.IsSystem))
            .FirstOrDefault(c => !_isEdit || c.Id != Id!.Value);

        // In edit mode the currency's own row is skipped, so saving without changing the code
        // passes, and system currencies are excluded from the search. The deleted case is checked
        // first, so a deleted row is reported as deleted whatever its IsActive value.
        if (existing is not null)
        {
            _error = existing.IsDeleted
                ? $"Ya existio una moneda con codigo \"{codeUpper}\" (eliminada)."
                : existing.IsActive
                    ? $"Ya existe una moneda activa con codigo \"{codeUpper}\"."
                    : $"Ya existe una moneda archivada con codigo \"{codeUpper}\". Reactivala desde Configuracion.";
            return;
        }

        try
        {
            if (_isEdit)
            {
                var currency = await UnitOfWork.Currencies.GetByIdAsync(Id!.Value);
                // If the row has disappeared between load and save, the call ends with no error
                // shown.
                if (currency is null) return;

                currency.Code = codeUpper;
                currency.Name = _name.Trim();
                currency.Symbol = _symbol.Trim();
                currency.IsCrypto = _isCrypto;
                currency.DecimalPlaces = _decimalPlaces;

                UnitOfWork.Currencies.Update(currency);
            }
            else
            {
                await UnitOfWork.Currencies.AddAsync(new Currency
                {
                    Code = codeUpper,
                    Name = _name.Trim(),
                    Symbol = _symbol.Trim(),
                    IsCrypto = _isCrypto,
                    DecimalPlaces = _decimalPlaces,
                    IsSystem = false,
                    IsActive = true
                });
            }

            // Both branches commit in this single call; the notice and Flow.Done run only if it
            // succeeds, otherwise the exception message is shown through _error.
            await UnitOfWork.SaveChangesAsync();
            Snackbar.Add(_isEdit ? "Moneda actualizada." : "Moneda creada.", Severity.Success);
            _changes?.Dispose();
            Flow.Done();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }
}
