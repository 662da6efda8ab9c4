/*
 * Backs the Blazor page for creating a transaction or editing one by id, with query values able to
 * preselect the mode, account and date. Private fields hold the form's state. Small helpers read
 * that state to limit transfer targets, validate splits and build a string snapshot of the edited
 * fields. A separate helper turns a stored transaction's lines into a read-only payment view.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;

namespace Lansanex.MyFinances.Maui.Pages.Transactions;

[Route("/transactions/new")]
[Route("/transactions/{Id:guid}/edit")]
public partial class TransactionForm : ComponentBase
{
    /// <summary>
    /// Null on the new route; the guid route constraint means only a well-formed GUID reaches it
    /// when editing.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }

    /// <summary>income, expense o transfer.</summary>
    [SupplyParameterFromQuery(Name = "mode")] public string? Mode { get; set; }
    [SupplyParameterFromQuery(Name = "accountId")] public Guid? PreselectedAccountId { get; set; }
    /// <summary>yyyy-MM-dd.</summary>
    [SupplyParameterFromQuery(Name = "date")] public string? PreselectedDate { get; set; }

    private enum FormMode { Income, Expense, Transfer }

    // ---------------- form fields ----------------

    private bool _isEdit;
    private bool _unsupportedEdit;
    private ForeignPaymentView _foreignPayment;
    private decimal _amount;
    private Guid? _accountId;
    private Guid? _targetAccountId;
    private Guid? _categoryId;
    private string _description = string.Empty;
    private string _notes;
    private Guid? _currencyId;
    private Guid? _targetCurrencyId;
    private decimal _targetAmount;
    private Guid? _installmentPlanId;
    private int? _installmentNumber;
    private int? _installmentTotal;
    private BillingCycle _lockedCycle;
    private TransactionLine _originalSingleLine;

    private IDisposable _changes;

    private int _payeeSelectorVersion;
    private bool _splitEnabled;
    private Guid? _transferCategoryId;
    private Payee _selectedPayee;
    private decimal? _splitAmountOverride;
    /// <summary>
    /// False for the rows another screen owns and deletes: a purchase's payment or installment and
    /// a card statement payment (a paycheck's deposit opens its paycheck instead).
    /// </summary>
    private bool _deletable;

    /// <summary>
    /// Returns null both for a null id and for an id not found in _accounts.
    /// </summary>
    private Account? AccountById(Guid? id) => id is null ? null : _accounts.FirstOrDefault(a => a.Id == id.Value);

    // Una cuenta que solo transfiere con su padre solo puede tener al padre como destino.
    private bool TargetAllowedForOrigin(Account target)
    {
        // With origin O whose parent is P and that only transfers with its parent, only P passes;
        // a restricted target passes only if O is its parent; with no origin selected, every
        // target passes.
        var origin = AccountById(_accountId);
        if (origin is null) return true;
        if (origin.TransfersOnlyWithParent && origin.ParentAccountId is Guid parent) return target.Id == parent;
        if (target.TransfersOnlyWithParent && target.ParentAccountId is Guid targetParent) return origin.Id == targetParent;
        return true;
    }

    /// <summary>
    /// True only for a transfer whose target currency is set and differs from the source, e.g.
    /// source and target both in the same currency gives false.
    /// </summary>
    private bool NeedsTargetAmount =>
        _mode == FormMode.Transfer && _targetCurrencyId is not null && _targetCurrencyId != _currencyId;

    /// <summary>
    /// With splits on, the single _amount field is ignored and the total is the sum of the rows.
    /// </summary>
    private decimal EffectiveAmount => _splitEnabled ? _splits.Sum(s => s.Amount) : _amount;

    /// <summary>
    /// An empty split list is invalid; with an override of 100, rows 60 and 40 pass but 60 and 30
    /// fail.
    /// </summary>
    private bool SplitValid =>
        _splits.Count > 0 && _splits.All(s => s.CategoryId is not null && s.Amount > 0)
        && (_splitAmountOverride is null || _splits.Sum(s => s.Amount) == _splitAmountOverride.Value);

    private bool Locked => _lockedCycle != null;

    /// <summary>
    /// Splits are written as category:amount pairs joined by ';', so reordering rows changes the
    /// snapshot.
    /// </summary>
    private string Snapshot() => FormSnapshot.Of(_mode, _date, _accountId, _currencyId, _amount, _targetAccountId,
        _targetCurrencyId, _targetAmount, _categoryId, _description, _notes, _selectedPayee?.Id, _splitEnabled,
        string.Join(";", _splits.Select(s => $"{s.CategoryId}:{s.Amount}")));

    private async Task<ForeignPaymentView> BuildForeignPaymentAsync(Transaction tx, List<TransactionLine> lines)
    {
        // Prefers the debit line and falls back to the first line; with no lines, the account name
        // and amount come out empty.
        var line = lines.FirstOrDefault(l => l.EntryType == EntryType.Debit) ?? lines.FirstOrDefault();
        var account = line is null ? null : await UnitOfWork.Accounts.GetByIdAsync(line.AccountId);
        var currency = line is null ? null : await UnitOfWork.Currencies.GetByIdAsync(line.CurrencyId);
        // Shows the currency symbol with currency formatting when the currency is found, otherwise
        // a plain two-decimal number.
        var amount = line is null ? "" : currency is null ? line.Amount.ToString("N2") : $"{currency.Symbol} {line.Amount.ToCurrencyString(currency)}";
        return new ForeignPaymentView(tx.Description, tx.Date, account?.Name ?? "", amount);
    }
}
