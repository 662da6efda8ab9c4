/*
 * Creates, edits, reclassifies and soft-deletes double-entry transactions and their lines through
 * a shared unit of work. Every write path runs ValidateLinesAsync first. Create and full edits
 * attach a debit on a credit card to a billing cycle via ResolveCardCycleIdAsync and
 * BillingCycleService. Edits replace lines by soft-deleting the old rows and inserting new ones,
 * and each public write ends with one SaveChangesAsync call. Transactions in closed or paid cycles
 * are blocked from UpdateWithLinesAsync but can still change classification through
 * UpdateClassificationAsync, provided the per-account totals stay equal.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

public class TransactionService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly BillingCycleService _billingCycleService;

    public TransactionService(
        IUnitOfWork unitOfWork,
        BillingCycleService billingCycleService)
    {
        _unitOfWork = unitOfWork;
        _billingCycleService = billingCycleService;
    }

    public async Task<IEnumerable<Transaction>> GetAllAsync() =>
        await _unitOfWork.Transactions.GetAllAsync();

    public async Task<IEnumerable<Transaction>> GetByAccountAsync(Guid accountId)
    {
        // Transactions are loaded in full and then filtered in memory against the id set, so the
        // cost grows with the whole transaction table rather than with one account.
        var lines = await _unitOfWork.TransactionLines.FindAsync(l => l.AccountId == accountId);
        // The ids come from every line of the account that the global IsDeleted filter leaves.
        var txIds = lines.Select(l => l.TransactionId).Distinct().ToHashSet();

        var all = await _unitOfWork.Transactions.GetAllAsync();
        return all.Where(t => txIds.Contains(t.Id));
    }

    public async Task<Transaction> CreateAsync(Transaction transaction)
    {
        await ValidateLinesAsync(transaction.Lines);

        // A cycle is resolved only when the caller set neither a cycle nor an installment plan, so
        // an explicit cycle or an installment purchase keeps what it brought.
        if (transaction.BillingCycleId == null && transaction.InstallmentPlanId == null)
            transaction.BillingCycleId = await ResolveCardCycleIdAsync(transaction.Lines, transaction.Date);

        transaction.CreatedAt = DateTime.UtcNow;
        await _unitOfWork.Transactions.AddAsync(transaction);
        await _unitOfWork.SaveChangesAsync();
        return transaction;
    }

    public async Task UpdateAsync(Transaction transaction)
    {
        _unitOfWork.Transactions.Update(transaction);
        await _unitOfWork.SaveChangesAsync();
    }

    public async Task<Transaction> UpdateWithLinesAsync(
        Guid id, DateTime date, string description, string? notes,
        Guid? payeeId, IReadOnlyList<TransactionLine> newLines)
    {
        var tx = await _unitOfWork.Transactions.GetByIdAsync(id)
                 ?? throw new InvalidOperationException("Transaccion no encontrada.");
        // This check runs before any change, so a transaction in a Closed or Paid cycle throws
        // here and is left untouched.
        await EnsureCycleIsEditableAsync(tx.BillingCycleId);
        await ValidateLinesAsync(newLines);

        var oldLines = (await _unitOfWork.TransactionLines.FindAsync(
            l => l.TransactionId == id && !l.IsDeleted)).ToList();

        // Sin resumen asignado, con la misma fecha y las mismas cuentas no hace falta
        // volver a resolver el ciclo.
        var sameCycleEdit = tx.BillingCycleId == null
                            && tx.Date.Date == date.Date
                            && SameAccounts(oldLines, newLines);

        tx.Date = date;
        tx.Description = description;
        tx.Notes = notes;
        tx.PayeeId = payeeId;
        // Installment transactions never get their cycle re-resolved here. The current cycle id is
        // passed in so that a transaction already in a cycle of the same card keeps that cycle
        // even when the date moves.
        if (tx.InstallmentPlanId == null && !sameCycleEdit)
            tx.BillingCycleId = await ResolveCardCycleIdAsync(newLines, date, tx.BillingCycleId);

        // The header update, the line replacement and the save share one SaveChangesAsync, so they
        // are saved together.
        _unitOfWork.Transactions.Update(tx);
        await ReplaceLinesAsync(id, oldLines, newLines);
        await _unitOfWork.SaveChangesAsync();
        return tx;
    }

    public async Task<Transaction> UpdateClassificationAsync(
        Guid id, string description, string? notes, Guid? payeeId,
        IReadOnlyList<TransactionLine> newLines)
    {
        var tx = await _unitOfWork.Transactions.GetByIdAsync(id)
                 ?? throw new InvalidOperationException("Transaccion no encontrada.");
        await ValidateLinesAsync(newLines);

        var oldLines = (await _unitOfWork.TransactionLines.FindAsync(
            l => l.TransactionId == id && !l.IsDeleted)).ToList();
        // Totals are compared per (account, currency, entry type). For example, a 100 card debit
        // split 60/40 between two categories may become 70/30, but changing it to 90 throws.
        if (!SameTotalsByAccount(oldLines, newLines))
            throw new InvalidOperationException(
                "En un resumen cerrado no se pueden cambiar la cuenta, la moneda ni el importe; solo la clasificacion.");

        tx.Description = description;
        tx.Notes = notes;
        tx.PayeeId = payeeId;
        // BillingCycleId, date and lines's totals stay untouched.

        _unitOfWork.Transactions.Update(tx);
        await ReplaceLinesAsync(id, oldLines, newLines);
        await _unitOfWork.SaveChangesAsync();
        return tx;
    }

    // Copia la clasificacion (linea a linea, a prorrata del monto) de un movimiento de una
    // compra en cuotas a las cuotas de ese mismo plan. Devuelve cuantas cuotas se
    // reclasificaron.
    public async Task<int> ApplyCategoriesToInstallmentsAsync(Guid sourceTransactionId, InstallmentScope scope)
    {
        // Each early exit returns 0: scope None, a missing source, a source without a plan, or a
        // source whose lines add up to zero or less.
        if (scope == InstallmentScope.None) return 0;
        var source = await _unitOfWork.Transactions.GetByIdAsync(sourceTransactionId);
        if (source?.InstallmentPlanId is not Guid planId) return 0;

        var sourceLines = (await _unitOfWork.TransactionLines.FindAsync(
            l => l.TransactionId == source.Id && !l.IsDeleted)).ToList();
        var sourceTotal = sourceLines.Sum(l => l.Amount);
        if (sourceTotal <= 0) return 0;

        // Each category gets its share of the source total. Lines with 30 and 70 on two categories
        // give ratios 0.3 and 0.7.
        var shares = sourceLines
            .GroupBy(l => l.CategoryId)
            .Select(g => (CategoryId: g.Key,
                          Ratio: g.Sum(l => l.Amount) / sourceTotal))
            .ToList();

        // All takes every other installment in the plan. ThisAndFuture takes only those with a
        // higher InstallmentNumber, and a null number counts as 0. The source itself is always
        // excluded.
        var targets = (await _unitOfWork.Transactions.FindAsync(
                t => t.InstallmentPlanId == planId && t.Id != source.Id))
            .Where(t => scope == InstallmentScope.All
                        || scope == InstallmentScope.ThisAndFuture && (t.InstallmentNumber ?? 0) > (source.InstallmentNumber ?? 0))
            .ToList();

        int changed = 0;
        foreach (var target in targets)
        {
            var oldLines = (await _unitOfWork.TransactionLines.FindAsync(
                l => l.TransactionId == target.Id && !l.IsDeleted)).ToList();
            // A target with no live lines is skipped and does not count toward the result.
            if (oldLines.Count == 0) continue;

            var first = oldLines[0];
            var total = oldLines.Sum(l => l.Amount);
            var currency = await _unitOfWork.Currencies.GetByIdAsync(first.CurrencyId);
            // The rounding precision comes from the currency of the target's first line, and falls
            // back to 2 decimals when that currency is not found.
            var decimals = currency?.DecimalPlaces ?? 2;

            var newLines = new List<TransactionLine>();
            decimal allocated = 0m;
            for (int i = 0; i < shares.Count; i++)
            {
                // Every share but the last is rounded, and the last takes the remainder, so the
                // new lines add up to the target total exactly. A total of 100.00 with three
                // shares of 1/3 gives 33.33, 33.33 and 33.34.
                var amount = i == shares.Count - 1
                    ? total - allocated
                    : Math.Round(total * shares[i].Ratio, decimals);
                allocated += amount;
                // A share of zero or less is still counted in allocated but gets no line, because
                // ValidateLinesAsync would reject it.
                if (amount <= 0) continue;

                // All new lines reuse the first line's account, currency and entry type. A target
                // whose lines span several accounts or currencies therefore fails the totals check
                // in UpdateClassificationAsync.
                newLines.Add(new TransactionLine
                {
                    AccountId = first.AccountId,
                    CurrencyId = first.CurrencyId,
                    EntryType = first.EntryType,
                    Amount = amount,
                    CategoryId = shares[i].CategoryId
                });
            }

            // Each target is saved by its own SaveChangesAsync inside UpdateClassificationAsync.
            // If a later target throws, the earlier targets stay reclassified.
            await UpdateClassificationAsync(target.Id, target.Description, target.Notes,
                target.PayeeId, newLines);
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// Old lines are soft-deleted with one shared timestamp. Incoming lines get a fresh Id and this
    /// transaction's id, which overwrites whatever the caller put in them. Nothing is saved here,
    /// so the caller must call SaveChangesAsync.
    /// </summary>
    private async Task ReplaceLinesAsync(
        Guid transactionId,
        IEnumerable<TransactionLine> oldLines,
        IEnumerable<TransactionLine> newLines)
    {
        var now = DateTime.UtcNow;
        foreach (var line in oldLines)
        {
            line.IsDeleted = true;
            line.DeletedAt = now;
            _unitOfWork.TransactionLines.Update(line);
        }

        foreach (var line in newLines)
        {
            line.Id = Guid.NewGuid();
            line.TransactionId = transactionId;
            await _unitOfWork.TransactionLines.AddAsync(line);
        }
    }

    /// <summary>
    /// Only the sets of account ids are compared. Amounts, currencies, entry types and how many
    /// lines use each account are ignored.
    /// </summary>
    private static bool SameAccounts(
        IEnumerable<TransactionLine> oldLines, IEnumerable<TransactionLine> newLines) =>
        oldLines.Select(l => l.AccountId).ToHashSet()
            .SetEquals(newLines.Select(l => l.AccountId));

    // Para editar un movimiento de un resumen cerrado/pagado: se puede cambiar descripcion,
    // notas, beneficiario y la clasificacion (categoria/nota de la linea), pero la cuenta,
    // la moneda y el importe de cada (cuenta, moneda, entryType) deben quedar iguales. Si
    // cambia el monto hay que reabrir el resumen.
    internal static Dictionary<(Guid AccountId, Guid CurrencyId, EntryType EntryType), decimal>
        TotalsBy(IEnumerable<TransactionLine> lines) =>
            lines.GroupBy(l => (l.AccountId, l.CurrencyId, l.EntryType))
                 .ToDictionary(g => g.Key, g => g.Sum(l => l.Amount));

    private static bool SameTotalsByAccount(
        IEnumerable<TransactionLine> oldLines, IEnumerable<TransactionLine> newLines)
    {
        var before = TotalsBy(oldLines);
        var after = TotalsBy(newLines);
        // Matching counts plus an exact decimal match for every key of before means both
        // dictionaries hold the same keys and totals.
        return before.Count == after.Count
               && before.All(kv => after.TryGetValue(kv.Key, out var v) && v == kv.Value);
    }

    private async Task ValidateLinesAsync(IEnumerable<TransactionLine> lineSource)
    {
        // The source is materialized once, so later checks and the per-account loop do not
        // enumerate it again.
        var lines = lineSource.ToList();
        if (lines.Count == 0)
            throw new InvalidOperationException("La transaccion requiere al menos una linea.");

        if (lines.Any(l => l.Amount <= 0))
            throw new InvalidOperationException("Los montos de cada linea deben ser mayores a cero.");

        var accountIds = lines.Select(l => l.AccountId).Distinct().ToList();
        var enabled = await _unitOfWork.AccountCurrencies.FindAsync(ac => accountIds.Contains(ac.AccountId));
        var enabledPairs = enabled.Select(ac => (ac.AccountId, ac.CurrencyId)).ToHashSet();

        var missing = lines.FirstOrDefault(l => !enabledPairs.Contains((l.AccountId, l.CurrencyId)));
        if (missing is not null)
            throw new InvalidOperationException(
                "La cuenta no tiene habilitada la moneda de una de las lineas.");

        // A debit and a credit on the same account in the same currency are rejected. The same
        // account may still carry a debit in one currency and a credit in another.
        var sameCurrencyMix = lines
            .GroupBy(l => (l.AccountId, l.CurrencyId))
            .FirstOrDefault(g => g.Any(l => l.EntryType == EntryType.Debit)
                                && g.Any(l => l.EntryType == EntryType.Credit));
        if (sameCurrencyMix is not null)
            throw new InvalidOperationException(
                $"La cuenta {sameCurrencyMix.Key.AccountId} tiene Debit y Credit en la misma moneda en la misma transaccion.");

        await EnsureParentOnlyTransfersAsync(lines, accountIds);
    }

    private async Task EnsureParentOnlyTransfersAsync(
        List<TransactionLine> lines, List<Guid> accountIds)
    {
        foreach (var accountId in accountIds)
        {
            var account = await _unitOfWork.Accounts.GetByIdAsync(accountId);
            // Accounts that are not found, that lack the flag, or that have no parent are not
            // restricted.
            if (account == null || !account.TransfersOnlyWithParent || account.ParentAccountId == null)
                continue;

            var parentId = account.ParentAccountId.Value;
            var thisAccountLines = lines.Where(l => l.AccountId == accountId).ToList();
            var otherLines = lines.Where(l => l.AccountId != accountId).ToList();

            // When a flagged account appears, every other line must belong to its parent account.
            if (otherLines.Any(l => l.AccountId != parentId))
                throw new InvalidOperationException(
                    $"{account.Name} solo transfiere con su cuenta principal.");

            // A flagged account that stands alone with only debit lines is rejected, while one
            // with credits alone, or with both kinds, passes.
            if (otherLines.Count == 0
                && thisAccountLines.Any(l => l.EntryType == EntryType.Debit)
                && !thisAccountLines.Any(l => l.EntryType == EntryType.Credit))
            {
                throw new InvalidOperationException(
                    $"{account.Name} solo transfiere con su cuenta principal: no se puede pagar desde ahi.");
            }
        }
    }

    private async Task<Guid?> ResolveCardCycleIdAsync(
        IEnumerable<TransactionLine> lines, DateTime date, Guid? currentCycleId = null)
    {
        // Only debit lines are searched for a card. The first credit card account found decides
        // the result, even when it has no open cycle, and any later card accounts are ignored.
        var cardAccountIds = lines
            .Where(l => l.EntryType == EntryType.Debit)
            .Select(l => l.AccountId)
            .Distinct();

        foreach (var accountId in cardAccountIds)
        {
            var account = await _unitOfWork.Accounts.GetByIdAsync(accountId);
            if (account?.Type == AccountType.CreditCard)
            {
                // Si la transaccion ya esta en un resumen de esta misma tarjeta, conservarlo.
                if (currentCycleId != null)
                {
                    var current = await _unitOfWork.BillingCycles.GetByIdAsync(currentCycleId.Value);
                    if (current?.CardAccountId == account.Id) return current.Id;
                }
                // This returns null when the service finds no open cycle for the date, so the
                // transaction is left without a cycle.
                var cycle = await _billingCycleService.GetOpenCycleForDateAsync(account, date);
                return cycle?.Id;
            }
        }
        return null;
    }

    private async Task EnsureCycleIsEditableAsync(Guid? cycleId)
    {
        // A null id, or an id whose cycle is not found, passes this check.
        if (cycleId == null) return;
        var cycle = await _unitOfWork.BillingCycles.GetByIdAsync(cycleId.Value);
        if (cycle?.Status is BillingCycleStatus.Closed or BillingCycleStatus.Paid)
            throw new InvalidOperationException(
                "La transaccion esta en un resumen cerrado o pagado. Reabri el resumen para poder editarla.");
    }

    public async Task DeleteAsync(Guid id)
    {
        var tx = await _unitOfWork.Transactions.GetByIdAsync(id)
                 ?? throw new InvalidOperationException("Transaccion no encontrada.");
        var now = DateTime.UtcNow;

        // The lines and the transaction are soft-deleted with the same timestamp and saved
        // together in one SaveChangesAsync.
        var lines = await _unitOfWork.TransactionLines.FindAsync(
            l => l.TransactionId == id && !l.IsDeleted);
        foreach (var line in lines)
        {
            line.IsDeleted = true;
            line.DeletedAt = now;
            _unitOfWork.TransactionLines.Update(line);
        }

        tx.IsDeleted = true;
        tx.DeletedAt = now;
        _unitOfWork.Transactions.Update(tx);
        await _unitOfWork.SaveChangesAsync();
    }
}
