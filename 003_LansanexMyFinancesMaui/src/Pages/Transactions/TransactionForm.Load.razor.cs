/*
 * Runs when the transaction form starts. It loads reference data, meaning accounts filtered by the
 * user's permissions, categories, payees with their aliases, institutions and currencies, because
 * the later steps look ids up in these lists. For a new entry it applies the mode, date and
 * account passed in. For an existing entry it rebuilds the form from the transaction's lines in
 * one of three shapes: a single line, a two-line transfer, or a split on one account. Purchase
 * payments and paycheck transactions are sent to their own pages instead. Change tracking starts
 * only after every field is set.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;
using Microsoft.AspNetCore.Components;
using System.Globalization;

namespace Lansanex.MyFinances.Maui.Pages.Transactions
{
    public partial class TransactionForm : ComponentBase
    {
        protected override async Task OnInitializedAsync()
        {
            _isEdit = Id.HasValue;
            // A new entry with no mode and no preselected account goes to the purchase flow, and
            // returning here skips all loading.
            if (!_isEdit && string.IsNullOrEmpty(Mode) && !PreselectedAccountId.HasValue)
            {
                Flow.ReplaceWith("/purchases/new");
                return;
            }

            var activeAccounts = (await UnitOfWork.Accounts.FindAsync(a => a.IsActive)).ToList();
            var userId = AuthService.UserId ?? Guid.Empty;
            // This stays null when no user is signed in; otherwise it collects the accounts where
            // the user has at least Contributor access.
            HashSet<Guid>? permittedAccountIds = userId != Guid.Empty
                ? (await UnitOfWork.AccountPermissions.FindAsync(p => p.UserId == userId && p.Level >= AccountAccessLevel.Contributor))
                    .Select(p => p.AccountId).ToHashSet()
                : null;
            // If there is no user or no qualifying permission, the filter is skipped and every
            // active account is offered, not an empty list.
            _accounts = permittedAccountIds != null && permittedAccountIds.Count > 0
                ? activeAccounts.Where(a => permittedAccountIds.Contains(a.Id)).ToList()
                : activeAccounts;

            _categories = (await UnitOfWork.Categories.GetAllAsync()).ToList();
            // Favorites come first, then the rest in display-name order.
            _payees = (await UnitOfWork.Payees.GetAllAsync())
                .OrderByDescending(p => p.IsFavorite)
                .ThenBy(p => p.DisplayName)
                .ToList();

            // Aliases are read once and attached to each payee in memory rather than queried per
            // payee.
            var aliases = await UnitOfWork.PayeeAliases.GetAllAsync();
            foreach (var p in _payees)
                p.Aliases = aliases.Where(a => a.PayeeId == p.Id).ToList();

            _institutionsById = (await UnitOfWork.Institutions.GetAllAsync()).ToDictionary(i => i.Id);
            _currenciesById = (await UnitOfWork.Currencies.GetAllAsync()).ToDictionary(c => c.Id);
            // The transfer category is matched by exact name; when none matches, transfer mode
            // leaves the category unset.
            _transferCategoryId = _categories.FirstOrDefault(c => c.Name == "Transferencia")?.Id;

            var mode = Mode?.ToLowerInvariant();
            // Income and expense links can switch between those two modes, a transfer link allows
            // only transfer, and any other or missing mode allows all three.
            _allowedModes = mode switch
            {
                "income" => new HashSet<FormMode> { FormMode.Income, FormMode.Expense },
                "expense" => new HashSet<FormMode> { FormMode.Income, FormMode.Expense },
                "transfer" => new HashSet<FormMode> { FormMode.Transfer },
                _ => new HashSet<FormMode> { FormMode.Income, FormMode.Expense, FormMode.Transfer }
            };

            // An unrecognized mode leaves _mode at its existing value.
            if (mode == "income")
            {
                _mode = FormMode.Income;
            }
            else if (mode == "expense")
            {
                _mode = FormMode.Expense;
            }
            else if (mode == "transfer")
            {
                _mode = FormMode.Transfer;
                if (_transferCategoryId.HasValue)
                    _categoryId = _transferCategoryId;
            }

            // Only new entries take a preselected date, and only when the text matches the fixed
            // year-month-day pattern exactly; anything else keeps the current _date.
            if (!_isEdit && DateTime.TryParseExact(PreselectedDate, "yyyy-MM-dd", null, DateTimeStyles.None, out var preselectedDate))
                _date = preselectedDate;

            // A preselected account is used only if it is among the permitted accounts; otherwise
            // the first account is used, and with no accounts _accountId is not set.
            if (PreselectedAccountId.HasValue && _accounts.Any(a => a.Id == PreselectedAccountId.Value))
                _accountId = PreselectedAccountId.Value;
            else if (_accounts.Any())
                _accountId = _accounts.First().Id;

            if (_isEdit)
            {
                var tx = await UnitOfWork.Transactions.GetByIdAsync(Id!.Value);
                var lines = (await UnitOfWork.TransactionLines.FindAsync(l => l.TransactionId == Id.Value)).ToList();
                // When the transaction is not found, loading simply ends with the form unfilled.
                if (tx == null)
                {
                    _loading = false;
                    return;
                }

                // Non-installment purchase payments are edited on the purchase payment page, but
                // only by the purchase's creator; anyone else, or a missing purchase, gets
                // _foreignPayment built from the transaction and its lines.
                if (tx.PurchaseId.HasValue && !tx.InstallmentPlanId.HasValue)
                {
                    var purchase = await UnitOfWork.Purchases.GetByIdAsync(tx.PurchaseId.Value);
                    var currentUserId = await AuthService.EnsureUserIdAsync(CancellationToken.None);
                    if (purchase == null || purchase.CreatedByUserId != currentUserId)
                    {
                        _foreignPayment = await BuildForeignPaymentAsync(tx, lines);
                        _loading = false;
                        return;
                    }

                    Flow.ReplaceWith($"/purchases/{tx.PurchaseId.Value}/pay/{tx.Id}");
                    return;
                }

                // A transaction produced by a paycheck receipt is edited through that receipt's
                // page.
                var receipt = (await UnitOfWork.PaycheckReceipts.FindAsync(r => r.TransactionId == tx.Id)).FirstOrDefault();
                if (receipt != null)
                {
                    Flow.ReplaceWith($"/paychecks/{receipt.Id}/edit");
                    return;
                }

                var accountIds = lines.Select(l => l.AccountId).Distinct().ToList();
                if (lines.Count == 1)
                {
                    var line = lines[0];
                    // Credit means income and any other entry type means expense.
                    _mode = line.EntryType == EntryType.Credit ? FormMode.Income : FormMode.Expense;
                    _amount = line.Amount;
                    _accountId = line.AccountId;
                    _currencyId = line.CurrencyId;
                    _categoryId = line.CategoryId;
                    _originalSingleLine = line;
                }
                else if (lines.Count == 2
                    && lines.Count(l => l.EntryType == EntryType.Debit) == 1
                    && lines.Count(l => l.EntryType == EntryType.Credit) == 1)
                {
                    // The debit side fills the main amount, account and currency, and the credit
                    // side fills the target fields, so both sides keep their own amounts across
                    // currencies.
                    var source = lines.First(l => l.EntryType == EntryType.Debit);
                    var target = lines.First(l => l.EntryType == EntryType.Credit);
                    _mode = FormMode.Transfer;
                    _amount = source.Amount;
                    _accountId = source.AccountId;
                    _currencyId = source.CurrencyId;
                    _targetAccountId = target.AccountId;
                    _targetCurrencyId = target.CurrencyId;
                    _targetAmount = target.Amount;
                    // The category comes from the source line when it has one, and otherwise from
                    // the target line.
                    _categoryId = source.CategoryId ?? target.CategoryId;
                }
                else if (accountIds.Count == 1 && lines.All(l => l.EntryType == lines[0].EntryType))
                {
                    // Lines with one account and one direction become a split. For example, debit
                    // lines of 30 and 20 give an expense of 50 with two split rows.
                    _mode = lines[0].EntryType == EntryType.Credit ? FormMode.Income : FormMode.Expense;
                    _accountId = accountIds[0];
                    _currencyId = lines[0].CurrencyId;
                    _amount = lines.Sum(l => l.Amount);
                    _splitEnabled = true;
                    _splits = lines.Select(l => new CategorySplitRow { CategoryId = l.CategoryId, Amount = l.Amount }).ToList();
                }
                else
                {
                    // Any other shape, such as two accounts in the same direction or three lines
                    // in mixed directions, is flagged and not loaded further.
                    _unsupportedEdit = true;
                    _loading = false;
                    return;
                }

                _date = tx.Date;
                _description = tx.Description;
                _notes = tx.Notes;
                // A transaction is deletable only if it has no purchase and no installment plan,
                // and is not a billing-cycle payment, which is recognized by its description.
                _deletable = tx.PurchaseId is null && tx.InstallmentPlanId is null
                             && !(tx.BillingCycleId.HasValue && tx.Description == BillingCycleService.PaymentDescription);
                // A payee missing from the loaded list leaves no payee selected.
                _selectedPayee = tx.PayeeId.HasValue ? _payees.FirstOrDefault(p => p.Id == tx.PayeeId) : null;

                if (tx.InstallmentPlanId.HasValue)
                {
                    _installmentPlanId = tx.InstallmentPlanId;
                    _installmentNumber = tx.InstallmentNumber;
                    var plan = await UnitOfWork.InstallmentPlans.GetByIdAsync(tx.InstallmentPlanId.Value);
                    _installmentTotal = plan?.NumberOfInstallments;
                    _installmentPlanDescription = plan?.Description ?? string.Empty;
                    _originalCategorySplit = CategorySplit(lines);
                }

                if (tx.BillingCycleId.HasValue)
                {
                    var cycle = await UnitOfWork.BillingCycles.GetByIdAsync(tx.BillingCycleId.Value);
                    // A closed or paid cycle locks the transaction, and a split's total is pinned
                    // to the loaded amount.
                    if (cycle?.Status is BillingCycleStatus.Closed or BillingCycleStatus.Paid)
                    {
                        _lockedCycle = cycle;
                        if (_splitEnabled)
                            _splitAmountOverride = _amount;
                    }
                }
            }

            // Currencies load after _accountId and _mode are final; target currencies are needed
            // only for transfers.
            await LoadAccountCurrenciesAsync();
            if (_mode == FormMode.Transfer)
                await LoadTargetAccountCurrenciesAsync();
            if (!_isEdit)
                await ApplyParentTransferRulesAsync(true);

            _loading = false;
            // The snapshot is taken last, so loaded values do not count as changes.
            _changes = Flow.TrackChanges(Snapshot);
        }
    }
}
