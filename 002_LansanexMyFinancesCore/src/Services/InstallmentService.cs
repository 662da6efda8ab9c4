/*
 * Creates credit-card instalment plans and deletes instalments, storing each instalment as a
 * soft-deletable transaction with debit lines on the card account. CreateAsync validates the input
 * and saves the plan. It then adds one transaction per month, splitting each across categories
 * with BuildInstallmentLines; only the first instalment is tied to the card's open billing cycle.
 * DeleteAsync picks targets by scope and refuses if any of them is in a closed or paid cycle. It
 * soft-deletes them with SoftDeleteWithLinesAsync, then soft-deletes the plan once no active
 * instalment remains.
 */
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

public class InstallmentService
{
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Used only to find the open cycle for the first instalment's date.
    /// </summary>
    private readonly BillingCycleService _billingCycleService;

    public InstallmentService(IUnitOfWork unitOfWork, BillingCycleService billingCycleService)
    {
        _unitOfWork = unitOfWork;
        _billingCycleService = billingCycleService;
    }

    public async Task<InstallmentPlan> CreateAsync(
        Account card,
        string description,
        decimal totalAmount,
        Currency currency,
        int numberOfInstallments,
        DateTime firstInstallmentDate,
        Guid? categoryId,
        Guid? payeeId,
        string? notes = null,
        List<(Guid? CategoryId, decimal Amount)>? categorySplits = null,
        Guid? purchaseId = null,
        DateTime? purchaseDate = null)
    {
        // All checks run before anything is saved, so a rejected call stores no plan.
        if (card.Type != AccountType.CreditCard)
            throw new InvalidOperationException("Los planes de cuotas solo aplican a tarjetas de crédito.");

        if (numberOfInstallments < 1)
            throw new ArgumentOutOfRangeException(nameof(numberOfInstallments), "Debe ser al menos 1.");
        if (totalAmount <= 0)
            throw new ArgumentOutOfRangeException(nameof(totalAmount), "El monto debe ser mayor a 0.");

        var currencyId = currency.Id;
        // Without splits, the whole amount goes to the single categoryId, which sends
        // BuildInstallmentLines down its one-line path.
        var splits = categorySplits is { Count: > 0 }
            ? categorySplits
            : new List<(Guid? CategoryId, decimal Amount)> { (categoryId, totalAmount) };

        // Truncating to the currency's decimals keeps each regular instalment at or below its
        // exact share; the next step gives the leftover to the first instalment, so the
        // instalments always sum to exactly totalAmount.
        var regularAmount = Math.Round(totalAmount / numberOfInstallments, currency.DecimalPlaces, MidpointRounding.ToZero);
        // The regular amount is rounded down, so the first instalment is never the smaller one,
        // e.g. 10 over 6 with 0 decimals gives a first of 5 and 1, 1, 1, 1, 1.
        var firstAmount = totalAmount - (regularAmount * (numberOfInstallments - 1));

        var plan = new InstallmentPlan
        {
            Description = description,
            TotalAmount = totalAmount,
            CurrencyId = currencyId,
            NumberOfInstallments = numberOfInstallments,
            PurchaseDate = (purchaseDate ?? DateTime.Today).Date,
            CardAccountId = card.Id,
            PayeeId = payeeId,
            Notes = notes
        };

        // The plan is saved once on its own before the loop that builds the instalment
        // transactions referencing plan.Id.
        await _unitOfWork.InstallmentPlans.AddAsync(plan);
        await _unitOfWork.SaveChangesAsync();

        // Looked up once, for the first instalment's date; every later instalment gets a null
        // cycle.
        var currentCycle = await _billingCycleService.GetOpenCycleForDateAsync(card, firstInstallmentDate);

        for (var i = 1; i <= numberOfInstallments; i++)
        {
            // Each date is computed from firstInstallmentDate rather than from the previous
            // instalment. AddMonths clamps to the month's end, so a first date of 31 January gives
            // 28 or 29 February, then 31 March again.
            var date = firstInstallmentDate.AddMonths(i - 1);
            var installAmount = i == 1 ? firstAmount : regularAmount;
            var cycleId = i == 1 ? currentCycle?.Id : null;

            var lines = BuildInstallmentLines(
                card.Id, currencyId, installAmount, splits, totalAmount, currency.DecimalPlaces, i == 1);

            var tx = new Transaction
            {
                Date = date,
                Description = $"{description} - cuota {i}/{numberOfInstallments}",
                PayeeId = payeeId,
                InstallmentPlanId = plan.Id,
                InstallmentNumber = i,
                BillingCycleId = cycleId,
                PurchaseId = purchaseId,
                Lines = lines
            };

            await _unitOfWork.Transactions.AddAsync(tx);
        }

        // A single save persists all the instalment transactions added in the loop.
        await _unitOfWork.SaveChangesAsync();
        return plan;
    }

    private static List<TransactionLine> BuildInstallmentLines(
        Guid accountId,
        Guid currencyId,
        decimal installAmount,
        List<(Guid? CategoryId, decimal Amount)> splits,
        decimal totalAmount,
        int decimalPlaces,
        bool isFirst)
    {
        // With one split, the whole instalment becomes a single debit line, so no proportional
        // rounding happens.
        if (splits.Count == 1)
        {
            return [new TransactionLine
            {
                AccountId = accountId, CurrencyId = currencyId, Amount = installAmount,
                EntryType = EntryType.Debit, CategoryId = splits[0].CategoryId
            }];
        }

        // Distribute installment amount proportionally across splits
        var lines = new List<TransactionLine>();
        var allocated = 0m;
        for (var i = 0; i < splits.Count; i++)
        {
            var (splitCatId, splitOriginalAmount) = splits[i];
            decimal lineAmount;
            // Earlier splits take rounded shares of installAmount in proportion to their original
            // amount. The last split takes what is left, so the lines add up exactly; e.g. 100
            // over three equal splits with 0 decimals gives 33, 33 and 34.
            if (i == splits.Count - 1)
                lineAmount = installAmount - allocated; // remainder to last split
            else
            {
                // Math.Round without a mode uses banker's rounding (ToEven), unlike the truncation
                // used for the instalment amount.
                lineAmount = Math.Round(installAmount * splitOriginalAmount / totalAmount, decimalPlaces);
                allocated += lineAmount;
            }

            lines.Add(new TransactionLine
            {
                AccountId = accountId, CurrencyId = currencyId, Amount = lineAmount,
                EntryType = EntryType.Debit, CategoryId = splitCatId
            });
        }

        return lines;
    }

    public async Task DeleteAsync(Guid transactionId, InstallmentScope mode = InstallmentScope.ThisOnly)
    {
        var tx = await _unitOfWork.Transactions.GetByIdAsync(transactionId);
        // An unknown id is a no-op.
        if (tx == null) return;

        // Plain (non-installment) transaction: no plan to wind down.
        if (tx.InstallmentPlanId == null)
        {
            await SoftDeleteWithLinesAsync(tx);
            await _unitOfWork.SaveChangesAsync();
            return;
        }

        var planId = tx.InstallmentPlanId.Value;
        // The global filter leaves soft-deleted instalments out, so All and ThisAndFuture don't
        // mark them deleted again.
        var allInPlan = (await _unitOfWork.Transactions.FindAsync(t => t.InstallmentPlanId == planId))
            .OrderBy(t => t.InstallmentNumber ?? t.Date.DayOfYear)
            .ToList();

        // ThisAndFuture compares instalment numbers, with a missing number counting as 0, so
        // deleting instalment 3 of 6 targets 3 through 6.
        var toDelete = mode switch
        {
            InstallmentScope.ThisOnly => allInPlan.Where(t => t.Id == transactionId).ToList(),
            InstallmentScope.ThisAndFuture => allInPlan.Where(t => (t.InstallmentNumber ?? 0) >= (tx.InstallmentNumber ?? 0)).ToList(),
            InstallmentScope.All => allInPlan,
            _ => []
        };

        // Block if any target installment belongs to a closed or paid billing cycle
        var cycleIds = toDelete.Where(t => t.BillingCycleId != null).Select(t => t.BillingCycleId!.Value).Distinct();
        // Every cycle is checked before any transaction is marked, so a blocked call changes
        // nothing.
        foreach (var cycleId in cycleIds)
        {
            var cycle = await _unitOfWork.BillingCycles.GetByIdAsync(cycleId);
            if (cycle?.Status is BillingCycleStatus.Closed or BillingCycleStatus.Paid)
                throw new InvalidOperationException(
                    $"No se puede eliminar: la cuota está en el resumen del {cycle.ClosingDate:dd/MM/yyyy} " +
                    $"que ya está {(cycle.Status == BillingCycleStatus.Closed ? "cerrado" : "pagado")}.");
        }

        foreach (var t in toDelete)
            await SoftDeleteWithLinesAsync(t);

        // Saved before counting what remains, so the query below sees this call's deletions.
        await _unitOfWork.SaveChangesAsync();

        // Kill the plan when nothing is left active (covers ThisOnly on last installment and All)
        var remaining = await _unitOfWork.Transactions.FindAsync(t => t.InstallmentPlanId == planId && !t.IsDeleted);
        if (!remaining.ToList().Any())
        {
            var plan = await _unitOfWork.InstallmentPlans.GetByIdAsync(planId);
            if (plan != null)
            {
                plan.IsDeleted = true;
                plan.DeletedAt = DateTime.UtcNow;
                _unitOfWork.InstallmentPlans.Update(plan);
                await _unitOfWork.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Lines and transaction get the same timestamp; this only marks them updated, and the caller's
    /// SaveChangesAsync persists them.
    /// </summary>
    private async Task SoftDeleteWithLinesAsync(Transaction tx)
    {
        var now = DateTime.UtcNow;
        var lines = await _unitOfWork.TransactionLines.FindAsync(l => l.TransactionId == tx.Id && !l.IsDeleted);
        foreach (var line in lines)
        {
            line.IsDeleted = true;
            line.DeletedAt = now;
            _unitOfWork.TransactionLines.Update(line);
        }
        tx.IsDeleted = true;
        tx.DeletedAt = now;
        _unitOfWork.Transactions.Update(tx);
    }
}
