/*
 * Saves or deletes the transaction being edited on this form. SaveAsync checks the fields in a
 * fixed order and stops at the first failure, putting the message in _error. It then builds ledger
 * lines from either the split rows or the single category, and either updates the existing
 * transaction or creates a new one stamped with the current user id. When an installment's
 * category split changes, it asks which sibling installments should follow. Account pickers share
 * state with the currency pickers. In transfer mode, the parent-account rules can overwrite the
 * origin or the target, and each change reloads that side's currencies.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Pages.Transactions;

public partial class TransactionForm
{
    private bool _loading = true;
    private string _error = string.Empty;

    private FormMode _mode = FormMode.Expense;
    private HashSet<FormMode> _allowedModes = [];
    private DateTime? _date = DateTime.Today;
    private List<AccountCurrency> _accountCurrencies = [];
    private List<AccountCurrency> _targetAccountCurrencies = [];
    private Dictionary<Guid, Currency> _currenciesById = [];
    private string _installmentPlanDescription = string.Empty;
    /// <summary>
    /// Holds the split key of the lines when the form was opened. SaveAsync compares it with
    /// CategorySplit of the new lines to decide whether to ask about sibling installments.
    /// </summary>
    private string _originalCategorySplit = string.Empty;

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IAuthService AuthService { get; set; } = default!;
    [Inject] private NavigationFlowService Flow { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private TransactionService TransactionService { get; set; } = default!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = default!;

    // === Split mode state ===
    private List<CategorySplitRow> _splits = [];

    private List<Account> _accounts = [];
    private List<Category> _categories = [];
    private List<Payee> _payees = [];
    private Dictionary<Guid, Institution> _institutionsById = [];
    private string _payeeSearch = string.Empty;

    // Regla de padre a hijo: si la cuenta de origen tiene un padre y SOLO
    // acepta transferencias con su padre (o no hay destino todavía), el
    // destino se ajusta al del padre de la cuenta de origen. Y lo contrario:
    // si la cuenta destino tiene solo-con-padre, el origen se ajusta a su
    // padre.
    private async Task ApplyParentTransferRulesAsync(bool originChanged)
    {
        // Only transfers have a target account, so in other modes none of these rules apply.
        if (_mode != FormMode.Transfer) return;

        if (originChanged)
        {
            var targetAcc = AccountById(_targetAccountId);
            // When TargetAllowedForOrigin rejects the current target, the target is cleared first,
            // so the parent fallback below sees a null target and may fill it.
            if (targetAcc is not null && !TargetAllowedForOrigin(targetAcc))
            {
                _targetAccountId = null;
                await LoadTargetAccountCurrenciesAsync();
            }

            var originAcc = AccountById(_accountId);
            // Example: the origin has ParentAccountId P. If the origin is TransfersOnlyWithParent,
            // or no target is chosen yet, the target becomes P unless it already is P. The early
            // return skips the target-side rule.
            if (originAcc?.ParentAccountId is Guid parent &&
                (originAcc.TransfersOnlyWithParent || _targetAccountId is null) && _targetAccountId != parent)
            {
                _targetAccountId = parent;
                await LoadTargetAccountCurrenciesAsync();
                return;
            }
        }

        // When the target changed and it only transfers with its parent, the origin is forced to
        // that parent and the origin currencies are reloaded.
        if (!originChanged)
        {
            var targetAcc = AccountById(_targetAccountId);
            if (targetAcc is not null && targetAcc.TransfersOnlyWithParent &&
                targetAcc.ParentAccountId is Guid targetParent && _accountId != targetParent)
            {
                _accountId = targetParent;
                await LoadAccountCurrenciesAsync();
            }
        }
    }

    private async Task LoadAccountCurrenciesAsync()
    {
        // A null account yields an empty list, so primary is null and the currency ends up
        // cleared.
        _accountCurrencies = _accountId is null ? [] :
            (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == _accountId.Value)).ToList();

        var primary = _accountCurrencies.FirstOrDefault(ac => ac.IsPrimary)
                      ?? _accountCurrencies.FirstOrDefault();

        // Keeps the chosen currency only if this account offers it. Otherwise it falls back to the
        // account's primary currency, or to its first currency when none is flagged primary.
        if (_currencyId is null || !_accountCurrencies.Any(ac => ac.CurrencyId == _currencyId.Value))
            _currencyId = primary?.CurrencyId;

        StateHasChanged();
    }

    private async Task OnTargetAccountChanged(Guid? accountId)
    {
        // Target currencies load before the parent rule runs, because the rule may then replace
        // the origin account.
        _targetAccountId = accountId;
        await LoadTargetAccountCurrenciesAsync();
        await ApplyParentTransferRulesAsync(originChanged: false);
    }

    private async Task LoadTargetAccountCurrenciesAsync()
    {
        _targetAccountCurrencies = _targetAccountId is null ? [] :
            (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == _targetAccountId.Value)).ToList();

        var primaryTarget = _targetAccountCurrencies.FirstOrDefault(ac => ac.IsPrimary)
                            ?? _targetAccountCurrencies.FirstOrDefault();

        if (_targetCurrencyId is null || !_targetAccountCurrencies.Any(ac => ac.CurrencyId == _targetCurrencyId.Value))
            _targetCurrencyId = primaryTarget?.CurrencyId;

        // When no separate target amount is needed, the target amount mirrors the origin amount,
        // so BuildLines credits the same figure.
        if (!NeedsTargetAmount) _targetAmount = _amount;

        StateHasChanged();
    }

    // Categoría -> "Padre > Subcategoría" (o el nombre solo si es una categoría de nivel superior).
    private string CategoryLabel(Category c)
    {
        // The parent is looked up only in the loaded _categories, and a missing parent falls back
        // to the bare name. Example: "Groceries" under "Food" gives "Food > Groceries".
        if (c.ParentCategoryId is null) return c.Name;
        var parent = _categories.FirstOrDefault(p => p.Id == c.ParentCategoryId.Value);
        return parent is null ? c.Name : $"{parent.Name} > {c.Name}";
    }

    private async Task SaveAsync()
    {
        // Each check sets a message and returns before anything is persisted, so only the first
        // failing field is reported.
        _error = string.Empty;
        if (_date is null) { _error = "La fecha es obligatoria."; return; }
        if (_accountId is null) { _error = "Selecciona una cuenta."; return; }
        if (_currencyId is null) { _error = "Selecciona una moneda."; return; }
        if (EffectiveAmount <= 0) { _error = "El monto debe ser mayor a 0."; return; }
        if (_splitEnabled)
        {
            // The message depends on whether a target total (_splitAmountOverride) is set, because
            // only then must the split rows add up to it.
            if (!SplitValid) { _error = _splitAmountOverride is null
                ? "Todas las categorias del desglose deben estar seleccionadas."
                : "El total del desglose debe coincidir con el monto objetivo y todas las categorias deben estar seleccionadas."; return; }
        }
        else if (_categoryId is null) { _error = "La categoria es obligatoria."; return; }
        if (_mode == FormMode.Transfer)
        {
            if (_targetAccountId is null) { _error = "Selecciona una cuenta destino."; return; }
            if (_targetCurrencyId is null) { _error = "Selecciona la moneda destino."; return; }
            // The same account is accepted only with a different currency, which turns the
            // transfer into a currency exchange inside that account.
            if (_targetAccountId == _accountId && _targetCurrencyId == _currencyId)
            { _error = "Selecciona una cuenta destino diferente, o una moneda distinta para cambiar de moneda dentro de la misma cuenta."; return; }
            if (NeedsTargetAmount && _targetAmount <= 0) { _error = "El monto en la cuenta destino debe ser mayor a cero."; return; }
        }

        try
        {
            var lines = _splitEnabled ? BuildSplitLines() : BuildLines();

            // Cuotas hermanas: al cambiar el reparto de categorías,
            // preguntar a qué cuotas aplicarlo. Solo en edición.
            var scope = InstallmentScope.None;
            // Because the key compares proportions, changing only the amount does not trigger the
            // question; a changed category share does.
            if (_isEdit && _installmentPlanId is not null &&
                CategorySplit(lines) != _originalCategorySplit)
            {
                var chosen = await AskInstallmentScopeAsync();
                if (chosen is null) return; // canceló: no guarda nada
                scope = chosen.Value;
            }

            if (_isEdit)
            {
                // Editar una línea simple conserva la proporción de
                // SettledAmount que ya tenía la línea original.
                PreserveSettledAmount(lines);

                // The Locked path passes no date, so a locked transaction keeps its date and only
                // its classification fields and lines are updated.
                if (Locked)
                    await TransactionService.UpdateClassificationAsync(Id!.Value, _description, _notes, _selectedPayee?.Id, lines);
                else
                    await TransactionService.UpdateWithLinesAsync(Id!.Value, _date.Value, _description, _notes, _selectedPayee?.Id, lines);

                // Aplicar el reparto a las cuotas hermanas elegidas y avisar
                // cuántas cambiaron.
                var changed = await TransactionService.ApplyCategoriesToInstallmentsAsync(Id!.Value, scope);
                // ApplyCategoriesToInstallmentsAsync runs even when the scope is None, and the
                // snackbar appears only when it reports at least one changed installment.
                if (changed > 0)
                    Snackbar.Add($"Categoría aplicada también a {changed} cuota(s) más.", Severity.Success);
            }
            else
            {
                // A new transaction needs a creator id. A null id aborts the save with a message
                // and leaves the form open.
                var userId = await AuthService.EnsureUserIdAsync();
                if (userId is null)
                {
                    _error = "No se pudo verificar tu sesión. Volvé a intentar en un momento.";
                    return;
                }

                await TransactionService.CreateAsync(new Transaction
                {
                    Date = _date.Value, Description = _description, Notes = _notes,
                    PayeeId = _selectedPayee?.Id,
                    CreatedByUserId = userId.Value,
                    Lines = lines
                });
            }

            // Reached only after the service calls succeed. Any exception skips this and shows its
            // message in _error instead.
            _changes?.Dispose();
            Flow.Done();
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    private async Task DeleteAsync()
    {
        // ok is a nullable bool, so both "Cancelar" and dismissing the box fail the true check and
        // nothing is deleted.
        var ok = await DialogService.ShowMessageBoxAsync("Borrar movimiento", "¿Borrar este movimiento?", "Borrar", null, "Cancelar");
        if (ok != true) return;
        try
        {
            await TransactionService.DeleteAsync(Id!.Value);
            _changes?.Dispose();
            Flow.Done();
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    // Pregunta a cuáles cuotas hermanas aplicar un cambio de categoría.
    private async Task<InstallmentScope?> AskInstallmentScopeAsync()
    {
        // A missing installment number or total is passed to the dialog as 0.
        var parameters = new DialogParameters<InstallmentCategoryScopeDialog>
        {
            { x => x.InstallmentNumber, _installmentNumber ?? 0 },
            { x => x.TotalInstallments, _installmentTotal ?? 0 },
            { x => x.PlanDescription, _installmentPlanDescription }
        };

        var result = await (await DialogService.ShowAsync<InstallmentCategoryScopeDialog>(
            string.Empty, parameters, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true })).Result;

        // Returns null when the dialog is canceled or its data is not an InstallmentScope, and
        // SaveAsync treats that as abandoning the save.
        return result is not null && !result.Canceled && result.Data is InstallmentScope scope ? scope : null;
    }

    // Clave canónica del reparto de categorías de un conjunto de líneas
    // (normalizada a proporción, así dos montos distintos con el mismo
    // reparto dan la misma clave). Vacía cuando el total es cero.
    private static string CategorySplit(IEnumerable<TransactionLine> lines)
    {
        var list = lines.ToList();
        var total = list.Sum(l => l.Amount);
        if (total == 0) return string.Empty;
        // Lines are grouped by category (null categories form one group), and each share of the
        // total is rounded to 4 decimals. Example: 30 to A and 70 to B give shares 0.3 and 0.7,
        // and 60/140 gives the same key. Ordinal sorting makes the key independent of line order.
        return string.Join(";", list.GroupBy(l => l.CategoryId)
            .Select(g => $"{g.Key}:{Math.Round(g.Sum(l => l.Amount) / total, 4)}")
            .OrderBy(x => x, StringComparer.Ordinal));
    }

    private void PreserveSettledAmount(List<TransactionLine> lines)
    {
        // Applies only when the original single line had a settled amount and the new lines are
        // still one line in the same currency.
        if (_originalSingleLine?.SettledAmount is not { } original) return;
        if (lines.Count != 1 || lines[0].CurrencyId != _originalSingleLine!.CurrencyId) return;

        // Scales the settled amount by the same ratio as before. Example: original Amount 100 with
        // SettledAmount 80 gives 0.8 per unit, so a new amount of 150 is settled at 120, rounded
        // to 8 decimals.
        var perUnit = original / _originalSingleLine.Amount;
        lines[0].SettledAmount = Math.Round(lines[0].Amount * perUnit, 8);
    }

    private List<TransactionLine> BuildSplitLines()
    {
        // Income rows become credits and every other mode becomes debits, all on the origin
        // account and currency. Split rows carry no target line.
        var entryType = _mode == FormMode.Income ? EntryType.Credit : EntryType.Debit;
        return _splits.Select(s => new TransactionLine
        {
            AccountId = _accountId!.Value, CurrencyId = _currencyId!.Value,
            Amount = s.Amount, EntryType = entryType, CategoryId = s.CategoryId
        }).ToList();
    }

    /// <summary>
    /// A transfer yields a debit on the origin and a credit on the target, both with the same
    /// category. The target currency falls back to the origin currency, and the credit uses
    /// _targetAmount only when NeedsTargetAmount. Any other mode yields no lines.
    /// </summary>
    private List<TransactionLine> BuildLines() => _mode switch
    {
        FormMode.Income => [
            new TransactionLine { AccountId = _accountId!.Value, CurrencyId = _currencyId!.Value, Amount = _amount, EntryType = EntryType.Credit, CategoryId = _categoryId }],
        FormMode.Expense => [
            new TransactionLine { AccountId = _accountId!.Value, CurrencyId = _currencyId!.Value, Amount = _amount, EntryType = EntryType.Debit, CategoryId = _categoryId }],
        FormMode.Transfer => [
            new TransactionLine { AccountId = _accountId!.Value, CurrencyId = _currencyId!.Value, Amount = _amount, EntryType = EntryType.Debit, CategoryId = _categoryId },
            new TransactionLine { AccountId = _targetAccountId!.Value, CurrencyId = _targetCurrencyId ?? _currencyId!.Value, Amount = NeedsTargetAmount ? _targetAmount : _amount, EntryType = EntryType.Credit, CategoryId = _categoryId }],
        _ => []
    };

    private sealed record ForeignPaymentView(string Description, DateTime Date, string AccountName, string Amount);
    /// <summary>
    /// CategoryId stays null until the user picks a category for the row. BuildSplitLines copies it
    /// unchanged, so SplitValid must reject such rows before saving.
    /// </summary>
    private sealed class CategorySplitRow { public Guid? CategoryId { get; set; } public decimal Amount { get; set; } }
}
