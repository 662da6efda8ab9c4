/*
 * Razor code-behind for the detail page of one credit card billing cycle, bound to the account and
 * cycle ids in the route. OnInitializedAsync loads the cycle and the card, works out view and edit
 * rights, and then calls LoadAsync. LoadAsync rebuilds every list the page shows: per-currency
 * totals, payments, the cycle's charges and the card transactions not yet assigned to a cycle.
 * Every action that changes data goes through BillingCycleService or CycleActionsUi and then calls
 * LoadAsync again, so the page state always comes from a fresh read. Two inline forms, one for
 * manual charges and one for a single-source payment, keep their own fields and error text.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using MudBlazor;
using Microsoft.AspNetCore.Components;

namespace Lansanex.MyFinances.Maui.Pages.CreditCards;

[Route("/accounts/{AccountId:guid}/billing/{CycleId:guid}")]
public partial class BillingCycleDetail : ComponentBase
{
    /// <summary>
    /// Filled from the route together with CycleId. LoadAsync filters card lines by this id and
    /// unassigned transactions by CycleId.
    /// </summary>
    [Parameter] public Guid AccountId { get; set; }
    [Parameter] public Guid CycleId { get; set; }

    [Inject] private IUnitOfWork UnitOfWork { get; set; } = default!;
    [Inject] private IAuthService AuthService { get; set; } = default!;
    [Inject] private BillingCycleService BillingCycleService { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationFlowService Flow { get; set; } = default!;

    private bool _loading = true;
    private BillingCycle? _cycle;
    private Account? _card;
    private string _cardName = "";
    private bool _canSeeBalance;
    private bool _canEdit;

    /// <summary>
    /// Editable copies of the cycle dates. SaveDatesAsync writes them back to the cycle.
    /// </summary>
    private DateTime? _closingDate;
    private DateTime? _paymentDate;
    private List<Category> _categories = new();
    private List<TxRow> _items = new();
    private List<TxRow> _unassigned = new();
    private CycleActions? _actions;
    private bool _includeAfterClosing;
    private string? _unassignedSearch;

    private List<CurrencyTotal> _totalsByCurrency = new();
    private Dictionary<Guid, Currency> _currencies = new();

    private bool _addingCharges;
    private List<ChargeRow> _chargeRows = new();
    private List<AccountCurrency> _cardCurrencies = new();
    /// <summary>
    /// Currency used for every row of the charge form. It defaults to the card's primary currency,
    /// else to the card's first currency, and stays null if the card has no currencies.
    /// </summary>
    private Guid? _chargeCurrencyId;
    private string? _chargeError;

    // payments (cycle-scoped) applied to the cycle + remaining balance per charge.
    private IReadOnlyList<CyclePayment> _payments = Array.Empty<CyclePayment>();
    private Dictionary<Guid, decimal> _remaining = new();
    /// <summary>
    /// Names of all accounts keyed by id, rebuilt on every LoadAsync.
    /// </summary>
    private Dictionary<Guid, string> _accountNames = new();

    /// <summary>
    /// Turns one transaction into display rows from its lines on this card. No lines gives no rows.
    /// One line gives a single row with installment data. Several lines give one row per line, with
    /// no installment flag or label.
    /// </summary>
    private IEnumerable<TxRow> GetTxRows(Transaction t, List<TransactionLine> allLines, Dictionary<Guid, Category> cats)
    {
        var lines = allLines.Where(l => l.TransactionId == t.Id).ToList();
        if (lines.Count == 0)
            return [];

        if (lines.Count == 1)
        {
            var line = lines[0];
            // The description falls back from the transaction text to the category name and then
            // to "-".
            string? cat = line.CategoryId.HasValue && cats.TryGetValue(line.CategoryId.Value, out var c) ? c.Name : null;
            return [new TxRow(t.Id, t.PurchaseId,
                t.Description ?? cat ?? "-",
                t.Date, line.Amount,
                line.EntryType == EntryType.Debit,
                t.InstallmentPlanId != null,
                t.InstallmentNumber.HasValue ? $"{t.InstallmentNumber}/{t.InstallmentPlan?.NumberOfInstallments ?? t.InstallmentNumber}" : "")];
        }

        return lines.Select(l =>
        {
            string? cat = l.CategoryId.HasValue && cats.TryGetValue(l.CategoryId.Value, out var c) ? c.Name : null;
            return new TxRow(t.Id, t.PurchaseId,
                l.Notes ?? t.Description ?? cat ?? "-",
                t.Date, l.Amount,
                l.EntryType == EntryType.Debit, false, "");
        });
    }

    /// <summary>
    /// Each early return clears _loading while _cycle or _card is still null, so the page can show
    /// a not-found state instead of a spinner.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _cycle = await UnitOfWork.BillingCycles.GetByIdAsync(CycleId);
        if (_cycle == null)
        {
            _loading = false;
            return;
        }

        _closingDate = _cycle.ClosingDate;
        _paymentDate = _cycle.PaymentDate;

        _card = await UnitOfWork.Accounts.GetByIdAsync(AccountId);
        if (_card == null)
        {
            _loading = false;
            return;
        }

        _cardCurrencies = (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == AccountId)).ToList();
        _chargeCurrencyId = _cardCurrencies.FirstOrDefault(ac => ac.IsPrimary)?.CurrencyId
                         ?? _cardCurrencies.FirstOrDefault()?.CurrencyId;
        _categories = (await UnitOfWork.Categories.GetAllAsync()).ToList();

        var userId = AuthService.UserId ?? Guid.Empty;
        if (userId != Guid.Empty)
        {
            // Permission rows are keyed by account. The user gets full access when no user id is
            // present or when no rows exist at all.
            var permissionsByAccount = (await UnitOfWork.AccountPermissions.FindAsync(p => p.UserId == userId))
                .ToDictionary(p => p.AccountId);

            // A user who has permissions on other accounts but none on this card is handled as if
            // the cycle did not exist.
            if (permissionsByAccount.Count > 0 && !permissionsByAccount.ContainsKey(AccountId))
            {
                _cycle = null;
                _loading = false;
                return;
            }

            if (permissionsByAccount.TryGetValue(AccountId, out var perm))
            {
                _canSeeBalance = perm.CanSeeBalance;
                // Only the Editor level and the levels above it can edit.
                _canEdit = perm.Level >= AccountAccessLevel.Editor;
                _cardName = perm.Alias ?? _card.Name;
            }
            else
            {
                // Sin permisos cargados el usuario ve y edita todo (como en TransactionForm).
                _canSeeBalance = _canEdit = true;
                _cardName = _card.Name;
            }
        }
        else
        {
            _canSeeBalance = _canEdit = true;
            _cardName = _card.Name;
        }

        await LoadAsync();
        _loading = false;
    }

    private async Task LoadAsync()
    {
        // The cycle is read again so that state changed by services, such as closing or payments,
        // shows up in the page.
        _cycle = await UnitOfWork.BillingCycles.GetByIdAsync(CycleId);
        if (_cycle == null) return;
        _actions = await BillingCycleService.GetActionsAsync(_cycle);
        _currencies = (await UnitOfWork.Currencies.GetAllAsync()).ToDictionary(c => c.Id);
        _accountNames = (await UnitOfWork.Accounts.GetAllAsync()).ToDictionary(a => a.Id, a => a.Name);
        var cats = _categories.ToDictionary(c => c.Id);

        var totals = await BillingCycleService.GetCycleTotalsByCurrencyAsync(_cycle);
        var paid = await BillingCycleService.GetPaidByCurrencyAsync(_cycle);
        // Merges currencies from both totals and payments, defaulting missing entries to zero.
        // Each record gets the negated total plus paid in its second slot, paid in its third and
        // the negated total in its fourth. With totals of -100 and 30 paid, the record is (130,
        // 30, 100).
        _totalsByCurrency = totals.Keys.Union(paid.Keys)
            .Select(id => new CurrencyTotal(id, -totals.GetValueOrDefault(id) + paid.GetValueOrDefault(id),
                paid.GetValueOrDefault(id), -totals.GetValueOrDefault(id)))
            .ToList();
        _payments = await BillingCycleService.GetPaymentsAsync(_cycle);

        var cardLines = (await UnitOfWork.TransactionLines.FindAsync(l => l.AccountId == AccountId)).ToList();
        var txIds = cardLines.Select(l => l.TransactionId).ToHashSet();
        // Payment transactions are recognised by their description and kept out of both charge
        // lists.
        var txs = (await UnitOfWork.Transactions.FindAsync(t => txIds.Contains(t.Id)
                && t.Description != BillingCycleService.PaymentDescription)).ToList();
        var planIds = txs.Where(t => t.InstallmentPlanId != null).Select(t => t.InstallmentPlanId!.Value).ToHashSet();
        // Installment plans are attached to their transactions here so that GetTxRows can show the
        // "n/total" label.
        foreach (var plan in await UnitOfWork.InstallmentPlans.FindAsync(p => planIds.Contains(p.Id)))
            foreach (var t in txs.Where(t => t.InstallmentPlanId == plan.Id)) t.InstallmentPlan = plan;

        _items = txs.Where(t => t.BillingCycleId == CycleId).OrderBy(t => t.Date)
            .SelectMany(t => GetTxRows(t, cardLines, cats)).ToList();
        // Unassigned transactions are listed only up to the closing date unless
        // _includeAfterClosing is set. When _unassignedSearch has text, they are also filtered by
        // a case-insensitive match on the description.
        _unassigned = txs.Where(t => t.BillingCycleId == null
                && (_includeAfterClosing || t.Date.Date <= _cycle.ClosingDate.Date)
                && (string.IsNullOrWhiteSpace(_unassignedSearch) || t.Description.Contains(_unassignedSearch, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(t => t.Date)
            .SelectMany(t => GetTxRows(t, cardLines, cats)).ToList();
        // Possible payment sources: active accounts that are not credit cards.
        _payAccounts = (await UnitOfWork.Accounts.FindAsync(a => a.IsActive && a.Type != AccountType.CreditCard)).ToList();
    }

    /// <summary>
    /// Does nothing unless both dates are set. The page does not reload after saving.
    /// </summary>
    private async Task SaveDatesAsync()
    {
        if (_cycle == null || _closingDate == null || _paymentDate == null) return;
        _cycle.ClosingDate = _closingDate.Value;
        _cycle.PaymentDate = _paymentDate.Value;
        UnitOfWork.BillingCycles.Update(_cycle);
        await UnitOfWork.SaveChangesAsync();
        Snackbar.Add("Fechas guardadas.", Severity.Success);
    }

    /// <summary>
    /// Reloads only after the action succeeds. An InvalidOperationException becomes a warning toast
    /// and the data stays as it was. Other exceptions propagate.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            Snackbar.Add(ex.Message, Severity.Warning);
        }
    }

    /// <summary>
    /// Passing a null cycleId presumably unassigns the transaction. The service decides.
    /// </summary>
    private Task AssignAsync(Guid transactionId, Guid? cycleId) =>
        RunAsync(() => BillingCycleService.AssignTransactionToCycleAsync(transactionId, cycleId));

    private async Task CloseAsync()
    {
        // Each CycleActionsUi helper returns true only when the action was carried out. The page
        // reloads only in that case.
        if (await CycleActionsUi.CloseAsync(DialogService, Snackbar, BillingCycleService, _cycle!)) await LoadAsync();
    }

    private async Task ReopenAsync()
    {
        if (await CycleActionsUi.ReopenAsync(DialogService, Snackbar, BillingCycleService, _cycle!)) await LoadAsync();
    }

    private async Task UndoPayAsync()
    {
        if (await CycleActionsUi.UndoPayAsync(DialogService, Snackbar, BillingCycleService, _cycle!)) await LoadAsync();
    }

    private async Task DeleteAsync()
    {
        // After a delete there is no cycle left to reload, so the navigation flow is finished
        // instead.
        if (await CycleActionsUi.DeleteAsync(DialogService, Snackbar, BillingCycleService, _cycle!)) Flow.Done();
    }

    private async Task SaveChargesAsync()
    {
        _chargeError = null;
        if (_chargeCurrencyId == null) { _chargeError = "Elegí la moneda."; return; }
        var userId = await AuthService.EnsureUserIdAsync();
        if (userId == null) { _chargeError = "No se pudo verificar tu sesión."; return; }
        try
        {
            // Every row is sent with the single selected currency.
            await BillingCycleService.AddChargesAsync(CycleId, AccountId, userId.Value,
                _chargeRows.Select(r => (r.Description, r.Amount, _chargeCurrencyId.Value, r.CategoryId)).ToList());
        }
        catch (InvalidOperationException ex)
        {
            _chargeError = ex.Message;
            return;
        }
        // The form is cleared and closed only after the service accepts the charges. A rejection
        // keeps the rows and shows the message.
        _chargeRows = new();
        _addingCharges = false;
        await LoadAsync();
    }

    // ---- pago del resumen (una cuenta origen por pago) ----
    private List<Account> _payAccounts = new();
    private List<AccountCurrency> _payAccountCurrencies = new();
    private bool _paying;
    private Guid? _editingPaymentId;
    private Guid? _payAccountId;
    private Guid? _payCurrencyId;
    private decimal _payAmount;
    private Guid? _payCardCurrencyId;
    private decimal _payCardAmount;
    private DateTime? _payDate = DateTime.Today;
    private string? _payError;

    /// <summary>
    /// A null payment opens an empty form for a new payment. Otherwise the form is filled from the
    /// payment's first source line and first card line.
    /// </summary>
    private async Task StartPayAsync(CyclePayment? payment)
    {
        _payError = null;
        _editingPaymentId = payment?.Transaction.Id;
        var source = payment?.SourceLines.FirstOrDefault();
        var card = payment?.CardLines.FirstOrDefault();
        var debt = _totalsByCurrency.FirstOrDefault(t => t.Remaining > 0);
        // With no existing card line, the card side defaults to the first currency with a positive
        // fourth slot and that amount. Failing that, it uses the charge currency with amount 0.
        _payCardCurrencyId = card?.CurrencyId ?? debt?.CurrencyId ?? _chargeCurrencyId;
        _payCardAmount = card?.Amount ?? debt?.Remaining ?? 0;
        _payDate = payment?.Transaction.Date ?? DateTime.Today;
        // Must run after _payCardCurrencyId is set, because the source currency choice prefers
        // that currency.
        await OnPayAccountChanged(source?.AccountId ?? _payAccounts.FirstOrDefault()?.Id);
        if (source != null) { _payCurrencyId = source.CurrencyId; _payAmount = source.Amount; }
        else _payAmount = _payCurrencyId == _payCardCurrencyId ? _payCardAmount : 0;
        _paying = true;
    }

    private async Task OnPayAccountChanged(Guid? accountId)
    {
        _payAccountId = accountId;
        _payAccountCurrencies = accountId == null ? new()
            : (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == accountId.Value)).ToList();
        // Picks the source currency by preference: the card currency, then the account's primary
        // currency, then its first currency. It is null if the account has no currencies.
        _payCurrencyId = _payAccountCurrencies.FirstOrDefault(ac => ac.CurrencyId == _payCardCurrencyId)?.CurrencyId
                         ?? _payAccountCurrencies.FirstOrDefault(ac => ac.IsPrimary)?.CurrencyId
                         ?? _payAccountCurrencies.FirstOrDefault()?.CurrencyId;
    }

    private async Task SavePaymentAsync()
    {
        _payError = null;
        if (_payAccountId == null || _payCurrencyId == null || _payCardCurrencyId == null || _payDate == null)
        { _payError = "Completá la cuenta, las monedas y la fecha."; return; }
        // One row per payment: source account, source currency and amount, then the card account,
        // card currency and amount.
        var rows = new List<(Guid, Guid, decimal, Guid, Guid, decimal)>
            { (_payAccountId.Value, _payCurrencyId.Value, _payAmount, AccountId, _payCardCurrencyId.Value, _payCardAmount) };
        try
        {
            // Editing updates the existing payment transaction and needs no user id. Only a new
            // payment resolves the session user.
            if (_editingPaymentId is Guid paymentId)
                await BillingCycleService.UpdatePaymentAsync(paymentId, rows, _payDate.Value);
            else
            {
                var userId = await AuthService.EnsureUserIdAsync();
                if (userId == null) { _payError = "No se pudo verificar tu sesión."; return; }
                await BillingCycleService.PayAsync(CycleId, userId.Value, rows, _payDate.Value);
            }
        }
        catch (InvalidOperationException ex)
        {
            _payError = ex.Message;
            return;
        }
        _paying = false;
        await LoadAsync();
    }

    private Task DeletePaymentAsync(Guid paymentId) =>
        RunAsync(() => BillingCycleService.DeletePaymentAsync(paymentId));

    /// <summary>
    /// Uses the currency's symbol and formatting when the currency is known. Otherwise the amount
    /// is shown with two decimals and no symbol.
    /// </summary>
    private string Money(Guid currencyId, decimal amount) =>
        _currencies.TryGetValue(currencyId, out var c) ? $"{c.Symbol} {amount.ToCurrencyString(c)}" : amount.ToString("N2");

    private sealed record TxRow(Guid TransactionId, Guid? PurchaseId, string Description, DateTime Date, decimal Amount,
        bool IsExpense, bool IsInstallment, string InstallmentLabel);

    /// <summary>
    /// Built positionally in LoadAsync. See the values assigned there.
    /// </summary>
    private sealed record CurrencyTotal(Guid CurrencyId, decimal Charges, decimal Paid, decimal Remaining);

    /// <summary>
    /// A mutable class rather than a record, so form inputs can bind to its properties.
    /// </summary>
    private sealed class ChargeRow
    {
        public string Description { get; set; } = "";
        public decimal Amount { get; set; }
        public Guid? CategoryId { get; set; }
    }
}
