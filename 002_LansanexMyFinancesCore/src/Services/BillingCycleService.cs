using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Resumenes de tarjeta de crédito. Cada tarjeta tiene uno abierto (en curso), que al
/// llegar el cierre programado se cierra y se abre el siguiente.
/// </summary>
public class BillingCycleService
{
    private readonly IUnitOfWork _unitOfWork;

    public BillingCycleService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public static DateTime? CalculateClosingDate(Account card, int year, int month)
    {
        if (card.ClosingScheduleType is null) return null;
        return card.ClosingScheduleType switch
        {
            ClosingScheduleType.FixedDay when card.ClosingFixedDay.HasValue
                => new DateTime(year, month, Math.Min(card.ClosingFixedDay.Value, DateTime.DaysInMonth(year, month))),
            ClosingScheduleType.LastWeekday when card.ClosingWeekday.HasValue
                => GetLastWeekdayOfMonth(year, month, card.ClosingWeekday.Value),
            ClosingScheduleType.NthWeekday when card.ClosingOrdinal.HasValue && card.ClosingWeekday.HasValue
                => GetNthWeekdayOfMonth(year, month, card.ClosingOrdinal.Value, card.ClosingWeekday.Value),
            _ => null,
        };
    }

    public static DateTime? CalculatePaymentDate(Account card, DateTime closingDate)
    {
        if (card.PaymentScheduleType is null) return null;
        // The fixed-day and weekday schedules fall in the month after the closing.
        var next = closingDate.AddMonths(1);
        return card.PaymentScheduleType switch
        {
            PaymentScheduleType.FixedDay when card.PaymentFixedDay.HasValue
                => new DateTime(next.Year, next.Month, Math.Min(card.PaymentFixedDay.Value, DateTime.DaysInMonth(next.Year, next.Month))),
            PaymentScheduleType.NthWeekday when card.PaymentOrdinal.HasValue && card.PaymentWeekday.HasValue
                => GetNthWeekdayOfMonth(next.Year, next.Month, card.PaymentOrdinal.Value, card.PaymentWeekday.Value),
            PaymentScheduleType.LastWeekday when card.PaymentWeekday.HasValue
                => GetLastWeekdayOfMonth(next.Year, next.Month, card.PaymentWeekday.Value),
            PaymentScheduleType.DaysFromClosing when card.PaymentDaysOffset.HasValue
                => closingDate.AddDays(card.PaymentDaysOffset.Value),
            PaymentScheduleType.BusinessDaysFromClosing when card.PaymentDaysOffset.HasValue
                => AddBusinessDays(closingDate, card.PaymentDaysOffset.Value),
            PaymentScheduleType.FirstDayNextMonth
                => new DateTime(closingDate.Year, closingDate.Month, 1).AddMonths(1),
            PaymentScheduleType.FirstBusinessDayNextMonth
                => GetFirstBusinessDayOfNextMonth(closingDate),
            _ => null,
        };
    }

    /// <summary>Devuelve el resumen abierto de la tarjeta, creándolo si no existe.</summary>
    public async Task<BillingCycle> GetOrCreateOpenCycleAsync(Account card)
    {
        // If several statements are Open, the one with the latest closing is used.
        var open = (await _unitOfWork.BillingCycles.FindAsync(c =>
                c.CardAccountId == card.Id && c.Status == BillingCycleStatus.Open))
            .OrderByDescending(c => c.ClosingDate)
            .FirstOrDefault();

        open ??= await CreateNextCycleAsync(card);
        return open;
    }

    /// <summary>Devuelve el resumen abierto que corresponde a la fecha de un gasto.</summary>
    public async Task<BillingCycle?> GetOpenCycleForDateAsync(Account card, DateTime date)
    {
        var candidate = (await _unitOfWork.BillingCycles.FindAsync(c =>
                c.CardAccountId == card.Id && c.Status == BillingCycleStatus.Open))
            .OrderBy(c => c.ClosingDate)
            .ToList()
            .FirstOrDefault(c => date.Date <= c.ClosingDate.Date);
        if (candidate is not null) return candidate;

        // Si ningún resumen abierto cubre la fecha y no es futura, se crea el siguiente
        // resumen. Una fecha posterior a hoy no fuerza un ciclo nuevo.
        if (date.Date > DateTime.Today) return null;

        var created = await CreateNextCycleAsync(card);
        // The new statement may close before the expense date. The expense is then left without a
        // statement rather than forcing yet another cycle.
        return date.Date <= created.ClosingDate.Date ? created : null;
    }

    /// <summary>Crea el siguiente resumen a partir del último y asigna los gastos pendientes.</summary>
    public async Task<BillingCycle> CreateNextCycleAsync(Account card)
    {
        var last = (await _unitOfWork.BillingCycles.FindAsync(c => c.CardAccountId == card.Id))
            .OrderByDescending(c => c.ClosingDate)
            .FirstOrDefault();

        // The next statement is computed for the month after the last closing, whatever its
        // status. With no statements yet, it is computed for today's month.
        var reference = last?.ClosingDate.AddMonths(1) ?? DateTime.Today;
        // Without a usable closing schedule, the closing falls 30 days after the reference, and
        // the payment defaults to 10 days after closing.
        var closing = CalculateClosingDate(card, reference.Year, reference.Month) ?? reference.AddDays(30);
        var payment = CalculatePaymentDate(card, closing) ?? closing.AddDays(10);

        var cycle = new BillingCycle
        {
            CardAccountId = card.Id,
            ClosingDate = closing,
            PaymentDate = payment,
            Status = BillingCycleStatus.Open,
        };
        await _unitOfWork.BillingCycles.AddAsync(cycle);
        // The statement is saved before pending expenses are assigned to it, so it exists when
        // AssignPendingInstallmentsAsync runs its own queries and saves.
        await _unitOfWork.SaveChangesAsync();
        await AssignPendingInstallmentsAsync(cycle);
        return cycle;
    }

    /// <summary>
    /// Cierra el resumen indicado y abre el siguiente.
    /// </summary>
    public async Task<BillingCycle> CloseAndCreateNextAsync(Guid billingCycleId)
    {
        var cycle = await _unitOfWork.BillingCycles.GetByIdAsync(billingCycleId)
            ?? throw new InvalidOperationException("Ciclo no encontrado.");

        // PreviousStatus keeps the status being left, here and in every status change in this
        // class.
        cycle.PreviousStatus = cycle.Status;
        cycle.Status = BillingCycleStatus.Closed;
        _unitOfWork.BillingCycles.Update(cycle);

        var card = await _unitOfWork.Accounts.GetByIdAsync(cycle.CardAccountId)
            ?? throw new InvalidOperationException("Cuenta no encontrada.");

        var nextReference = cycle.ClosingDate.AddMonths(1);
        // Without a usable schedule, the next closing is the same day one month later. For
        // example, closing on 31 January gives 28 or 29 February, as AddMonths clamps to the
        // month's end.
        var closing = CalculateClosingDate(card, nextReference.Year, nextReference.Month) ?? cycle.ClosingDate.AddMonths(1);
        var payment = CalculatePaymentDate(card, closing) ?? closing.AddDays(10);

        var next = new BillingCycle
        {
            CardAccountId = cycle.CardAccountId,
            ClosingDate = closing,
            PaymentDate = payment,
            Status = BillingCycleStatus.Open,
        };
        await _unitOfWork.BillingCycles.AddAsync(next);
        await _unitOfWork.SaveChangesAsync();
        await AssignPendingInstallmentsAsync(next);
        return next;
    }

    /// <summary>
    /// Asigna al ciclo los gastos de la tarjeta (y de sus sub-tarjetas) que todavía no tienen
    /// resumen y cuya fecha cae entre el cierre anterior y el de este.
    /// </summary>
    public async Task AssignPendingInstallmentsAsync(BillingCycle cycle)
    {
        var previousClosing = (await _unitOfWork.BillingCycles.FindAsync(c =>
                c.CardAccountId == cycle.CardAccountId && c.ClosingDate < cycle.ClosingDate))
            .OrderByDescending(c => c.ClosingDate)
            .FirstOrDefault();

        // If no earlier statement exists, the period has no lower bound, so every unassigned past
        // expense of the card is collected.
        var periodStart = previousClosing?.ClosingDate.Date.AddDays(1) ?? DateTime.MinValue;
        // The end is exclusive at the start of the day after closing, so expenses at any time on
        // the closing day still belong to this statement.
        var periodEndExclusive = cycle.ClosingDate.Date.AddDays(1);

        // Incluye los gastos asignados a las sub-tarjetas de la tarjeta.
        var accounts = await _unitOfWork.Accounts.FindAsync(a => a.ParentAccountId == cycle.CardAccountId);
        var childIds = accounts.Select(a => a.Id).ToHashSet();
        childIds.Add(cycle.CardAccountId);

        var cardLines = await _unitOfWork.TransactionLines.FindAsync(l => childIds.Contains(l.AccountId));
        var cardTxIds = cardLines.Select(l => l.TransactionId).Distinct().ToHashSet();

        var toMove = (await _unitOfWork.Transactions.FindAsync(t =>
                cardTxIds.Contains(t.Id)
                && t.BillingCycleId == null
                && t.Date >= periodStart && t.Date < periodEndExclusive))
            .ToList();

        foreach (var t in toMove)
        {
            t.BillingCycleId = cycle.Id;
            _unitOfWork.Transactions.Update(t);
        }

        // Nothing is saved when no expense matched.
        if (toMove.Any())
            await _unitOfWork.SaveChangesAsync();
    }

    /// <summary>Asigna o quita un resumen de un gasto.</summary>
    public async Task AssignTransactionToCycleAsync(Guid transactionId, Guid? billingCycleId)
    {
        var transaction = await _unitOfWork.Transactions.GetByIdAsync(transactionId)
            ?? throw new InvalidOperationException("Transacción no encontrada.");
        transaction.BillingCycleId = billingCycleId;
        _unitOfWork.Transactions.Update(transaction);
        await _unitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Carga cargos directos al resumen abierto: una transacción con una línea Débito
    /// por cargo. Sólo se admite en ciclos Abiertos (ver CYCLE_RULES.md).
    /// </summary>
    public async Task AddChargesAsync(Guid cycleId, Guid accountId, Guid createdByUserId,
        IReadOnlyList<(string description, decimal amount, Guid currencyId, Guid? categoryId)> charges)
    {
        // All inputs are checked before any lookup, so invalid charges fail without touching the
        // database.
        if (charges.Count == 0)
            throw new InvalidOperationException("Agregá al menos un cargo.");
        if (charges.Any(c => c.amount <= decimal.Zero))
            throw new InvalidOperationException("Cada cargo debe tener un monto mayor a cero.");
        if (charges.Any(c => string.IsNullOrWhiteSpace(c.description)))
            throw new InvalidOperationException("Cada cargo requiere una descripción.");

        var cycle = await _unitOfWork.BillingCycles.GetByIdAsync(cycleId)
            ?? throw new InvalidOperationException("Ciclo no encontrado.");
        if (cycle.Status != BillingCycleStatus.Open)
            throw new InvalidOperationException("El resumen solo se puede editar mientras está Abierto.");

        // Charges are dated on the statement's closing date and attached directly to it, so they
        // count toward this statement's totals.
        var transaction = new Transaction
        {
            Date = cycle.ClosingDate,
            Description = "Cargos resumen",
            BillingCycleId = cycle.Id,
            CreatedByUserId = createdByUserId,
            Lines = charges.Select(c => new TransactionLine
            {
                AccountId = accountId,
                Amount = c.amount,
                CurrencyId = c.currencyId,
                EntryType = EntryType.Debit,
                CategoryId = c.categoryId,
                Notes = c.description,
            }).ToList(),
        };

        await _unitOfWork.Transactions.AddAsync(transaction);
        await _unitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Descripción de las transacciones que representan un pago del resumen
    /// (ver CYCLE_RULES.md §8).
    /// </summary>
    public const string PaymentDescription = "Pago de resumen";

    /// <summary>
    /// Pago del resumen (ver CYCLE_RULES.md §8 y §9): una transacción "Pago de resumen"
    /// con una línea Débito por cada cuenta origen y una línea Crédito
    /// (sobre la tarjeta) por cada moneda que cancela. El monto cancelado por moneda puede
    /// ser distinto del movido entre cuentas, por el tipo de cambio.
    ///
    /// Si el total cancelado supera la deuda del resumen en alguna moneda, el excedente se
    /// adelanta en un pago aparte hacia el resumen abierto posterior (se lo crea si falta).
    /// </summary>
    public async Task PayAsync(Guid cycleId, Guid createdByUserId, IReadOnlyList<PaymentSource> sources,
        IReadOnlyList<CardSettlement> settlements, DateTime? paymentDate = null)
    {
        ValidatePayment(sources, settlements);
        await EnsureSourcesCanPayAsync(sources);

        var cycle = await _unitOfWork.BillingCycles.GetByIdAsync(cycleId)
            ?? throw new InvalidOperationException("Ciclo no encontrado.");
        // Only Closed statements accept payments. Open ones take charges instead.
        if (cycle.Status != BillingCycleStatus.Closed)
            throw new InvalidOperationException("Solo se puede pagar un resumen en estado Cerrado.");

        var remaining = await GetRemainingByCurrencyAsync(cycle);
        var date = (paymentDate ?? DateTime.Today).Date;

        // Hasta lo que resta del resumen, en orden.
        var applied = settlements
            .Select(s => new CardSettlement(s.CurrencyId, Math.Min(s.Amount, remaining.GetValueOrDefault(s.CurrencyId))))
            .Where(s => s.Amount > decimal.Zero)
            .ToList();

        // The excess is the settled amount minus what is owed, kept only above PaymentTolerance.
        // Overshooting by 0.004 is absorbed, while 0.01 becomes an advance. A currency the
        // statement does not owe counts entirely as excess.
        var excess = settlements
            .Select(s => new CardSettlement(s.CurrencyId, s.Amount - remaining.GetValueOrDefault(s.CurrencyId)))
            .Where(s => s.Amount > PaymentTolerance)
            .ToList();

        // The debit lines from every source account go on this statement's payment. The advance
        // transaction carries no source lines, only card credits, so the money is recorded as
        // leaving the accounts once.
        await _unitOfWork.Transactions.AddAsync(NewPaymentTransaction(cycle.Id, cycle.CardAccountId, date,
            createdByUserId, sources, applied));

        if (excess.Count > 0)
        {
            var next = await GetNextOpenCycleAsync(cycle);
            // The advance is tied to the next Open statement and tagged with AdvanceNotes.
            // DeletePaymentAsync finds it again only through that exact note text.
            await _unitOfWork.Transactions.AddAsync(NewPaymentTransaction(next.Id, cycle.CardAccountId, date,
                createdByUserId, Array.Empty<PaymentSource>(), excess, AdvanceNotes(cycle, date)));
        }

        // The statement becomes Paid when, for every currency it owes, the remaining amount minus
        // the total settled in that currency is at most PaymentTolerance. Owing 1000 and settling
        // 999.996 leaves 0.004, which counts as paid.
        if (remaining.All(kv => kv.Value - settlements.Where(s => s.CurrencyId == kv.Key).Sum(s => s.Amount) <= PaymentTolerance))
        {
            cycle.PreviousStatus = cycle.Status;
            cycle.Status = BillingCycleStatus.Paid;
            _unitOfWork.BillingCycles.Update(cycle);
        }

        await _unitOfWork.SaveChangesAsync();
    }

    /// <summary>Forma por filas: cada fila indica la cuenta origen, su importe y lo que cancela de la tarjeta.</summary>
    public Task PayAsync(Guid cycleId, Guid createdByUserId,
        IReadOnlyList<(Guid accountId, Guid currencyId, decimal amount, Guid cardAccountId, Guid cardCurrencyId, decimal cardAmount)> payments,
        DateTime? paymentDate = null)
    {
        if (payments.Count == 0)
            throw new InvalidOperationException("Ingresá al menos un pago.");
        // Every row needs both a positive amount moved and a positive amount settled. Zero rows
        // are rejected before grouping.
        if (payments.Any(p => p.amount <= decimal.Zero || p.cardAmount <= decimal.Zero))
            throw new InvalidOperationException("Cada pago debe tener un monto mayor a cero.");

        var (sources, settlements) = FromRows(payments);
        return PayAsync(cycleId, createdByUserId, sources, settlements, paymentDate);
    }

    private static (List<PaymentSource> sources, List<CardSettlement> settlements) FromRows(
        IReadOnlyList<(Guid accountId, Guid currencyId, decimal amount, Guid cardAccountId, Guid cardCurrencyId, decimal cardAmount)> rows) =>
        (
            rows.GroupBy(r => (r.accountId, r.currencyId))
                .Select(g => new PaymentSource(g.Key.accountId, g.Key.currencyId, g.Sum(r => r.amount))).ToList(),
            rows.GroupBy(r => r.cardCurrencyId)
                .Select(g => new CardSettlement(g.Key, g.Sum(r => r.cardAmount))).ToList()
        );

    /// <summary>
    /// Rechaza las cuentas que sólo transfieren con su cuenta principal (ver §10.3)
    /// como origen del pago.
    /// </summary>
    private async Task EnsureSourcesCanPayAsync(IReadOnlyList<PaymentSource> sources)
    {
        // Each account is checked once. A source account that cannot be found passes this check.
        foreach (var accountId in sources.Select(s => s.AccountId).Distinct())
        {
            var account = await _unitOfWork.Accounts.GetByIdAsync(accountId);
            if (account is not null && account.TransfersOnlyWithParent)
                throw new InvalidOperationException(
                    $"{account.Name} solo transfiere con su cuenta principal: no se puede pagar desde ahi.");
        }
    }

    private static void ValidatePayment(IReadOnlyList<PaymentSource> sources, IReadOnlyList<CardSettlement> settlements)
    {
        if (sources.Count == 0)
            throw new InvalidOperationException("Indicá de qué cuenta sale el pago.");
        if (sources.Any(s => s.Amount <= decimal.Zero))
            throw new InvalidOperationException("Cada cuenta origen debe tener un monto mayor a cero.");
        // At least one settled amount must be positive. Zeros are allowed alongside it, while
        // negatives are rejected.
        if (settlements.Count == 0 || settlements.All(s => s.Amount <= decimal.Zero))
            throw new InvalidOperationException("Indicá cuánto cancela el pago.");
        if (settlements.Any(s => s.Amount < decimal.Zero))
            throw new InvalidOperationException("Los importes cancelados no pueden ser negativos.");
    }

    /// <summary>Importe de la deuda del resumen que aún resta cancelar, por moneda.</summary>
    private async Task<Dictionary<Guid, decimal>> GetRemainingByCurrencyAsync(BillingCycle cycle)
    {
        var totals = await GetCycleTotalsByCurrencyAsync(cycle);
        // Totals are Credit minus Debit, so debt shows up as a negative net. A net of -1200
        // becomes 1200 remaining. A net that is zero or positive, meaning fully covered or
        // overpaid, becomes 0 and never goes negative.
        return totals.ToDictionary(kv => kv.Key, kv => Math.Max(decimal.Zero, -kv.Value));
    }

    private async Task<BillingCycle> GetNextOpenCycleAsync(BillingCycle cycle)
    {
        var next = (await _unitOfWork.BillingCycles.FindAsync(c =>
                c.CardAccountId == cycle.CardAccountId && c.Status == BillingCycleStatus.Open
                && c.ClosingDate > cycle.ClosingDate))
            .OrderBy(c => c.ClosingDate)
            .FirstOrDefault();

        if (next is not null) return next;

        var card = await _unitOfWork.Accounts.GetByIdAsync(cycle.CardAccountId)
            ?? throw new InvalidOperationException("Tarjeta no encontrada.");
        return await CreateNextCycleAsync(card);
    }

    private static string AdvanceNotes(BillingCycle cycle, DateTime date) =>
        $"Adelanto: excedente del pago del {date:dd/MM/yyyy} al resumen con cierre {cycle.ClosingDate:dd/MM/yyyy}";

    private static Transaction NewPaymentTransaction(Guid cycleId, Guid cardAccountId, DateTime date, Guid createdByUserId,
        IReadOnlyList<PaymentSource> sources, IReadOnlyList<CardSettlement> settlements, string? notes = null) =>
        new()
        {
            Date = date,
            Description = PaymentDescription,
            Notes = notes,
            BillingCycleId = cycleId,
            CreatedByUserId = createdByUserId,
            Lines = sources.Select(s => new TransactionLine
                {
                    AccountId = s.AccountId,
                    CurrencyId = s.CurrencyId,
                    Amount = s.Amount,
                    EntryType = EntryType.Debit,
                })
                .Concat(settlements.Select(s => new TransactionLine
                {
                    AccountId = cardAccountId,
                    CurrencyId = s.CurrencyId,
                    Amount = s.Amount,
                    EntryType = EntryType.Credit,
                }))
                .ToList(),
        };

    /// <summary>Todos los pagos cargados contra un resumen, en orden de fecha.</summary>
    public async Task<IReadOnlyList<CyclePayment>> GetPaymentsAsync(BillingCycle cycle)
    {
        var payments = (await _unitOfWork.Transactions.FindAsync(t =>
                t.BillingCycleId == cycle.Id && t.Description == PaymentDescription))
            .OrderBy(t => t.Date).ThenBy(t => t.CreatedAt).ToList();
        if (payments.Count == 0) return Array.Empty<CyclePayment>();

        var ids = payments.Select(t => t.Id).ToHashSet();
        var lines = (await _unitOfWork.TransactionLines.FindAsync(l => ids.Contains(l.TransactionId) && !l.IsDeleted)).ToList();

        return payments.Select(t => new CyclePayment(
            t,
            lines.Where(l => l.TransactionId == t.Id && l.EntryType == EntryType.Debit).ToList(),
            lines.Where(l => l.TransactionId == t.Id && l.EntryType == EntryType.Credit).ToList()))
            .ToList();
    }

    /// <summary>
    /// Edita un pago ya cargado: reemplaza sus líneas por las informadas y recalcula el
    /// estado del resumen. El adelanto que pudiera haber generado no se toca.
    /// </summary>
    public async Task UpdatePaymentAsync(Guid paymentTransactionId, IReadOnlyList<PaymentSource> sources,
        IReadOnlyList<CardSettlement> settlements, DateTime paymentDate)
    {
        ValidatePayment(sources, settlements);
        await EnsureSourcesCanPayAsync(sources);

        var (tx, cycle) = await GetPaymentAndCycleAsync(paymentTransactionId);

        var oldLines = (await _unitOfWork.TransactionLines.FindAsync(l => l.TransactionId == tx.Id && !l.IsDeleted)).ToList();

        // El cancelado que aportaban las líneas de la tarjeta anteriores vuelve a estar
        // disponible: no contar el pago contra su propio monto.
        var remaining = await GetRemainingByCurrencyAsync(cycle);
        foreach (var old in oldLines.Where(l => l.EntryType == EntryType.Credit && l.AccountId == cycle.CardAccountId))
            remaining[old.CurrencyId] = remaining.GetValueOrDefault(old.CurrencyId) + old.Amount;

        // Unlike PayAsync, an edit does not split off an excess. Anything above the freed-up
        // remaining amount plus tolerance is rejected.
        if (settlements.Any(s => s.Amount > remaining.GetValueOrDefault(s.CurrencyId) + PaymentTolerance))
            throw new InvalidOperationException("El pago supera lo que resta pagar del resumen.");

        var now = DateTime.UtcNow;
        // The old lines are soft-deleted and new ones are added under the same transaction id. The
        // payment keeps its identity, and only lines with IsDeleted false count as current.
        foreach (var old in oldLines)
        {
            old.IsDeleted = true;
            old.DeletedAt = now;
            _unitOfWork.TransactionLines.Update(old);
        }

        var replacement = NewPaymentTransaction(cycle.Id, cycle.CardAccountId, paymentDate, tx.CreatedByUserId,
            sources, settlements.Where(s => s.Amount > decimal.Zero).ToList());
        foreach (var line in replacement.Lines)
        {
            line.TransactionId = tx.Id;
            await _unitOfWork.TransactionLines.AddAsync(line);
        }

        // Changing the date also changes the text AdvanceNotes would build for this payment. An
        // advance created under the old date is then no longer matched by DeletePaymentAsync.
        tx.Date = paymentDate.Date;
        _unitOfWork.Transactions.Update(tx);

        await _unitOfWork.SaveChangesAsync();
        await RefreshPaidStatusAsync(cycle);
    }

    /// <summary>
    /// Edita un pago ya cargado: reemplaza sus líneas por las informadas y recalcula el
    /// estado del resumen. El adelanto que pudiera haber generado no se toca.
    /// </summary>
    public Task UpdatePaymentAsync(Guid paymentTransactionId,
        IReadOnlyList<(Guid accountId, Guid currencyId, decimal amount, Guid cardAccountId, Guid cardCurrencyId, decimal cardAmount)> payments,
        DateTime paymentDate)
    {
        if (payments.Count == 0)
            throw new InvalidOperationException("Ingresá al menos un pago.");
        if (payments.Any(p => p.amount <= decimal.Zero || p.cardAmount <= decimal.Zero))
            throw new InvalidOperationException("Cada pago debe tener un monto mayor a cero.");

        var (sources, settlements) = FromRows(payments);
        return UpdatePaymentAsync(paymentTransactionId, sources, settlements, paymentDate);
    }

    /// <summary>
    /// Borra un pago: soft delete de la transacción y de sus líneas, junto con el adelanto
    /// que hubiera generado, y revierte el estado del resumen si quedó cancelado.
    /// </summary>
    public async Task DeletePaymentAsync(Guid paymentTransactionId)
    {
        var (tx, cycle) = await GetPaymentAndCycleAsync(paymentTransactionId);
        await SoftDeleteTransactionAsync(tx);

        // Si el pago excedió el resumen, el adelanto vive en el resumen abierto posterior.
        var advanceNotes = AdvanceNotes(cycle, tx.Date);
        var advances = await _unitOfWork.Transactions.FindAsync(t =>
            t.Description == PaymentDescription && t.Notes == advanceNotes && t.Id != tx.Id);
        foreach (var advance in advances)
        {
            var advanceCycleId = advance.BillingCycleId;
            var advanceCycle = advanceCycleId is null
                ? null
                : await _unitOfWork.BillingCycles.GetByIdAsync(advanceCycleId.Value);
            // A note match is only taken as this payment's advance if it sits on a statement of
            // the same card. Advances with no statement, or on another card's statement, are left
            // alone.
            if (advanceCycle?.CardAccountId != cycle.CardAccountId) continue;
            await SoftDeleteTransactionAsync(advance);
        }

        // All soft deletes are saved together, and only then is the statement's status recomputed
        // from the remaining lines.
        await _unitOfWork.SaveChangesAsync();
        await RefreshPaidStatusAsync(cycle);
    }

    private async Task SoftDeleteTransactionAsync(Transaction tx)
    {
        var now = DateTime.UtcNow;
        foreach (var l in await _unitOfWork.TransactionLines.FindAsync(l => l.TransactionId == tx.Id && !l.IsDeleted))
        {
            l.IsDeleted = true;
            l.DeletedAt = now;
            _unitOfWork.TransactionLines.Update(l);
        }
        tx.IsDeleted = true;
        tx.DeletedAt = now;
        _unitOfWork.Transactions.Update(tx);
    }

    private async Task<(Transaction tx, BillingCycle cycle)> GetPaymentAndCycleAsync(Guid paymentTransactionId)
    {
        var tx = await _unitOfWork.Transactions.GetByIdAsync(paymentTransactionId);
        if (tx is null || tx.IsDeleted || tx.Description != PaymentDescription || tx.BillingCycleId is null)
            throw new InvalidOperationException("Pago no encontrado.");

        var cycle = await _unitOfWork.BillingCycles.GetByIdAsync(tx.BillingCycleId.Value)
            ?? throw new InvalidOperationException("Ciclo no encontrado.");
        return (tx, cycle);
    }

    /// <summary>Marca el resumen como pagado o lo devuelve a cerrado según el total cancelado.</summary>
    private async Task RefreshPaidStatusAsync(BillingCycle cycle)
    {
        // Open statements never switch to Paid or Closed here. Only Closed and Paid flip between
        // each other.
        if (cycle.Status == BillingCycleStatus.Open) return;

        var totals = await GetCycleTotalsByCurrencyAsync(cycle);
        // The check is "paid" when no currency has a net debt above tolerance. A statement with no
        // card lines at all therefore counts as paid.
        var paid = totals.Values.All(v => -v <= PaymentTolerance);
        var status = paid ? BillingCycleStatus.Paid : BillingCycleStatus.Closed;
        if (cycle.Status == status) return;

        cycle.PreviousStatus = cycle.Status;
        cycle.Status = status;
        _unitOfWork.BillingCycles.Update(cycle);
        await _unitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Cancelado por moneda de un resumen: la suma de las líneas de Crédito sobre la
    /// tarjeta en las transacciones de pago del resumen (ver CYCLE_RULES.md §10).
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetPaidByCurrencyAsync(BillingCycle cycle)
    {
        var paymentTransactions = await _unitOfWork.Transactions.FindAsync(t =>
            t.BillingCycleId == cycle.Id && t.Description == PaymentDescription);
        var paymentIds = paymentTransactions.Select(t => t.Id).ToHashSet();

        if (paymentIds.Count == 0)
            return new Dictionary<Guid, decimal>();

        var lines = await _unitOfWork.TransactionLines.FindAsync(l =>
            paymentIds.Contains(l.TransactionId) && l.AccountId == cycle.CardAccountId && l.EntryType == EntryType.Credit);

        return lines.GroupBy(l => l.CurrencyId).ToDictionary(g => g.Key, g => g.Sum(l => l.Amount));
    }

    /// <summary>Deshace todos los pagos del resumen (soft delete de las transacciones de pago y de sus líneas).</summary>
    public async Task UndoPayAsync(Guid cycleId)
    {
        var cycle = await _unitOfWork.BillingCycles.GetByIdAsync(cycleId)
            ?? throw new InvalidOperationException("Ciclo no encontrado.");

        var now = DateTime.UtcNow;
        var payments = (await _unitOfWork.Transactions.FindAsync(t =>
            t.BillingCycleId == cycleId && t.Description == PaymentDescription)).ToList();

        if (payments.Count == 0)
            throw new InvalidOperationException("El resumen no tiene pagos.");

        foreach (var tx in payments)
        {
            foreach (var l in await _unitOfWork.TransactionLines.FindAsync(l => l.TransactionId == tx.Id))
            {
                l.IsDeleted = true;
                l.DeletedAt = now;
                _unitOfWork.TransactionLines.Update(l);
            }

            tx.IsDeleted = true;
            tx.DeletedAt = now;
            _unitOfWork.Transactions.Update(tx);
        }

        // Only a Paid statement goes back to Closed. A Closed statement with partial payments
        // keeps its status.
        if (cycle.Status == BillingCycleStatus.Paid)
        {
            cycle.PreviousStatus = cycle.Status;
            cycle.Status = BillingCycleStatus.Closed;
            _unitOfWork.BillingCycles.Update(cycle);
        }

        await _unitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Diferencia de centavos tolerada al cancelar un resumen por monto, para
    /// absorber el redondeo del tipo de cambio (CYCLE_RULES.md §9.2).
    /// </summary>
    private static readonly decimal PaymentTolerance = 0.005m;

    /// <summary>
    /// Acciones permitidas sobre un resumen según su estado, ver CYCLE_RULES.md §5.
    /// </summary>
    public static CycleActions ActionsFor(BillingCycle cycle, IEnumerable<BillingCycle> cardCycles, bool hasPayments)
    {
        var list = cardCycles.ToList();
        // Only the most recently closing Closed statement, and likewise the latest Paid one, may
        // have its state reverted.
        var revertableClosed = list.Where(c => c.Status == BillingCycleStatus.Closed)
            .MaxBy(c => c.ClosingDate)?.Id;
        var revertablePaid = list.Where(c => c.Status == BillingCycleStatus.Paid)
            .MaxBy(c => c.ClosingDate)?.Id;

        var isOpen = cycle.Status is BillingCycleStatus.Open;
        // The Pay action is offered for Closed statements, and Close and Delete for Open ones.
        var isClosed = cycle.Status is BillingCycleStatus.Closed;
        var isPaid = cycle.Status is BillingCycleStatus.Paid;
        var undoClose = isClosed && cycle.Id == revertableClosed && !hasPayments;
        // && binds tighter than ||. UndoPay is allowed for the latest Paid statement, or for any
        // Closed statement that already has payments.
        var undoPay = isPaid && cycle.Id == revertablePaid || (isClosed && hasPayments);
        return new CycleActions(isOpen, isOpen, isClosed, undoClose, undoPay);
    }

    /// <summary>
    /// Acciones permitidas sobre un resumen según su estado, ver CYCLE_RULES.md §5.
    /// </summary>
    public async Task<CycleActions> GetActionsAsync(BillingCycle cycle)
    {
        var cardCycles = await _unitOfWork.BillingCycles.FindAsync(c => c.CardAccountId == cycle.CardAccountId);
        // A statement has payments only if some currency shows a positive total of card credits on
        // its payment transactions.
        var hasPayments = (await GetPaidByCurrencyAsync(cycle)).Values.Any(v => v > decimal.Zero);
        return ActionsFor(cycle, cardCycles, hasPayments);
    }

    public async Task CloseAsync(Guid cycleId)
    {
        await SetStatusAsync(cycleId, BillingCycleStatus.Closed);
    }

    public async Task ReopenAsync(Guid cycleId)
    {
        await SetStatusAsync(cycleId, BillingCycleStatus.Open);
    }

    private async Task SetStatusAsync(Guid cycleId, BillingCycleStatus status)
    {
        var cycle = await _unitOfWork.BillingCycles.GetByIdAsync(cycleId)
            ?? throw new InvalidOperationException("Ciclo no encontrado.");
        cycle.PreviousStatus = cycle.Status;
        cycle.Status = status;
        _unitOfWork.BillingCycles.Update(cycle);
        await _unitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Borra (soft delete) un resumen en estado Abierto, ver CYCLE_RULES.md §6/§9: los
    /// gastos que lo tenían asignado quedan sin resumen.
    /// </summary>
    public async Task DeleteOpenCycleAsync(Guid cycleId)
    {
        var cycle = await _unitOfWork.BillingCycles.GetByIdAsync(cycleId)
            ?? throw new InvalidOperationException("Ciclo no encontrado.");
        if (cycle.Status != BillingCycleStatus.Open)
            throw new InvalidOperationException("Solo se pueden borrar resumenes en estado Abierto.");

        // Every transaction attached to the deleted statement loses its assignment, so it can
        // later be picked up again by AssignPendingInstallmentsAsync.
        var transactions = await _unitOfWork.Transactions.FindAsync(t => t.BillingCycleId == cycleId);
        foreach (var t in transactions)
        {
            t.BillingCycleId = null;
            _unitOfWork.Transactions.Update(t);
        }

        cycle.IsDeleted = true;
        cycle.DeletedAt = DateTime.UtcNow;
        _unitOfWork.BillingCycles.Update(cycle);
        await _unitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Estado de cuenta de la tarjeta: lo que hay que pagar, lo que ya se pagó de eso y
    /// lo que se está generando hoy. Ver CYCLE_RULES.md §6.
    /// </summary>
    public async Task<CardStatementOverview> GetStatementOverviewAsync(Account card)
    {
        var cycles = (await _unitOfWork.BillingCycles.FindAsync(c =>
            c.CardAccountId == card.Id && c.Status != BillingCycleStatus.Paid)).ToList();

        // El cerrado con vencimiento más antiguo que todavía tiene deuda pendiente.
        BillingCycle? toPay = null;
        IReadOnlyDictionary<Guid, decimal> toPayRemaining = new Dictionary<Guid, decimal>();
        // Closed statements are tried in order of due date, so the earliest unpaid due date is
        // shown first.
        foreach (var candidate in cycles
            .Where(c => c.Status == BillingCycleStatus.Closed)
            .OrderBy(c => c.PaymentDate))
        {
            // Currencies with debt at or below tolerance are dropped. A Closed statement left with
            // no currencies is settled and is skipped for the next oldest due one.
            var remaining = DebtByCurrency(await GetCycleTotalsByCurrencyAsync(candidate));
            if (remaining.Count == 0) continue;

            toPay = candidate;
            toPayRemaining = remaining;
            break;
        }

        var toPayPaid = toPay is not null ? await GetPaidByCurrencyAsync(toPay) : new Dictionary<Guid, decimal>();

        var current = cycles.Where(c => c.Status == BillingCycleStatus.Open)
            .OrderBy(c => c.ClosingDate).FirstOrDefault();
        var currentDebt = current is not null
            ? DebtByCurrency(await GetCycleTotalsByCurrencyAsync(current))
            : new Dictionary<Guid, decimal>();

        return new CardStatementOverview(toPay, toPayRemaining, toPayPaid, current, currentDebt);
    }

    private static IReadOnlyDictionary<Guid, decimal> DebtByCurrency(IReadOnlyDictionary<Guid, decimal> totals)
    {
        return totals.Where(kv => -kv.Value > PaymentTolerance)
            .ToDictionary(kv => kv.Key, kv => -kv.Value);
    }

    /// <summary>
    /// Deuda de la tarjeta por moneda: el saldo base más el neto (Crédito − Débito) de las
    /// líneas de la tarjeta asignadas a resúmenes abiertos o cerrados.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetCurrentDebtAsync(Account card,
        IReadOnlyDictionary<Guid, decimal> baseBalances)
    {
        // Accounts that are not credit cards get their base balances back unchanged.
        if (card.Type != AccountType.CreditCard) return baseBalances;

        var activeCycles = (await _unitOfWork.BillingCycles.FindAsync(c =>
            c.CardAccountId == card.Id && (c.Status == BillingCycleStatus.Open || c.Status == BillingCycleStatus.Closed)))
            .Select(c => c.Id).ToHashSet();

        var allLines = (await _unitOfWork.TransactionLines.FindAsync(l => l.AccountId == card.Id)).ToList();
        var txIds = allLines.Select(l => l.TransactionId).Distinct().ToHashSet();

        var txMap = (await _unitOfWork.Transactions.FindAsync(t => txIds.Contains(t.Id))).ToDictionary(t => t.Id);

        // Only card lines on Open or Closed statements are added. Lines with no statement, or on
        // Paid or other statements, stay out of the debt.
        var outstandingLines = allLines.Where(l => txMap.TryGetValue(l.TransactionId, out var t) && t.BillingCycleId != null && activeCycles.Contains(t.BillingCycleId.Value));

        var debt = new Dictionary<Guid, decimal>(baseBalances);
        foreach (var l in outstandingLines)
        {
            // A Credit increases the balance and a Debit decreases it. Debt shows as a negative
            // value per currency, for example 0 base with a 500 debit gives -500.
            var signedAmount = l.EntryType == EntryType.Credit ? l.Amount : -l.Amount;
            debt[l.CurrencyId] = debt.GetValueOrDefault(l.CurrencyId) + signedAmount;
        }
        return debt;
    }

    /// <summary>Neto (Crédito − Débito) de cada moneda para los gastos asignados a un ciclo.</summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetCycleTotalsByCurrencyAsync(BillingCycle cycle)
    {
        var allLines = (await _unitOfWork.TransactionLines.FindAsync(l => l.AccountId == cycle.CardAccountId)).ToList();
        var txIds = allLines.Select(l => l.TransactionId).Distinct().ToHashSet();

        var txMap = (await _unitOfWork.Transactions.FindAsync(t => txIds.Contains(t.Id))).ToDictionary(t => t.Id);

        // Only lines of the card account itself are counted, so sub-card lines attached to the
        // statement are not part of these totals.
        var lines = allLines.Where(l => txMap.TryGetValue(l.TransactionId, out var t) && t.BillingCycleId == cycle.Id);

        return lines.GroupBy(l => l.CurrencyId)
            .ToDictionary(g => g.Key, g =>
                g.Where(l => l.EntryType == EntryType.Credit).Sum(l => l.Amount) -
                g.Where(l => l.EntryType == EntryType.Debit).Sum(l => l.Amount));
    }

    /// <summary>
    /// Débitos de la tarjeta, por moneda, cuyos gastos no tienen resumen asignado o tienen
    /// uno que no pertenece a la tarjeta.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetPendingFinancedAsync(Account card)
    {
        if (card.Type != AccountType.CreditCard)
            return new Dictionary<Guid, decimal>();

        var allLines = (await _unitOfWork.TransactionLines.FindAsync(l => l.AccountId == card.Id && l.EntryType == EntryType.Debit)).ToList();
        var txIds = allLines.Select(l => l.TransactionId).Distinct().ToHashSet();

        var txMap = (await _unitOfWork.Transactions.FindAsync(t => txIds.Contains(t.Id))).ToDictionary(t => t.Id);

        var allCycles = await _unitOfWork.BillingCycles.FindAsync(c => c.CardAccountId == card.Id);
        var cycles = allCycles.ToDictionary(c => c.Id);

        // A debit counts as pending if its transaction has no statement, or its statement belongs
        // to a different card.
        var pending = allLines.Where(l => txMap.TryGetValue(l.TransactionId, out var t)
            && (t.BillingCycleId is null || !cycles.ContainsKey(t.BillingCycleId.Value)));
        return pending.GroupBy(l => l.CurrencyId).ToDictionary(g => g.Key, g => g.Sum(l => l.Amount));
    }

    private static DateTime GetLastWeekdayOfMonth(int year, int month, DayOfWeek weekday)
    {
        // The search starts from the month's last day and steps back to the wanted weekday.
        var date = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        while (date.DayOfWeek != weekday)
            date = date.AddDays(-1);
        return date;
    }

    private static DateTime GetNthWeekdayOfMonth(int year, int month, int nth, DayOfWeek weekday)
    {
        // An ordinal of -1 means the last occurrence of the weekday in the month.
        if (nth == -1) return GetLastWeekdayOfMonth(year, month, weekday);

        var first = new DateTime(year, month, 1);
        // This is the number of days from the 1st to the first occurrence of the weekday. If the
        // 1st is a Wednesday (3) and the target is Monday (1), (1 - 3 + 7) % 7 = 5, so the first
        // Monday is the 6th. With nth = 3 it is the 20th.
        var offset = ((int)weekday - (int)first.DayOfWeek + 7) % 7;
        return first.AddDays(offset).AddDays((nth - 1) * 7);
    }

    private static DateTime AddBusinessDays(DateTime date, int days)
    {
        var added = 0;
        // Counting starts the day after the given date, and only Saturdays and Sundays are
        // skipped. Starting on Friday with 1 day gives Monday, and 0 days returns the date
        // unchanged.
        while (added < days)
        {
            date = date.AddDays(1);
            if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday)
                added++;
        }
        return date;
    }

    private static DateTime GetFirstBusinessDayOfNextMonth(DateTime reference)
    {
        var date = new DateTime(reference.Year, reference.Month, 1).AddMonths(1);
        // If the 1st of the next month falls on a weekend, it moves forward to Monday.
        while (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
            date = date.AddDays(1);
        return date;
    }
}
