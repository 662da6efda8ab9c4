using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

public class PurchaseService
{
    private readonly IUnitOfWork _unitOfWork;

    public PurchaseService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task<Purchase> CreateAsync(Purchase purchase)
    {
        Validate(purchase, purchase.Items);
        // CreatedAt breaks ties between purchases with the same Date in ListingOrder.
        purchase.CreatedAt = DateTime.UtcNow;
        await _unitOfWork.Purchases.AddAsync(purchase);
        await _unitOfWork.SaveChangesAsync();
        return purchase;
    }

    public async Task<Purchase?> GetByIdAsync(Guid id)
    {
        var purchase = await _unitOfWork.Purchases.GetByIdAsync(id);
        if (purchase == null)
        {
            return null;
        }

        var items = await _unitOfWork.PurchaseItems.FindAsync(i => i.PurchaseId == id);
        purchase.Items = items.ToList();

        return purchase;
    }

    /// <summary>
    /// Compras más recientes, opcionalmente de una sola contraparte
    /// (más recientes primero, según el orden de ListingOrder).
    /// </summary>
    public async Task<IEnumerable<Purchase>> GetRecentAsync(Guid? payeeId = null, int count = 20)
    {
        var purchases = payeeId.HasValue
            ? await _unitOfWork.Purchases.FindAsync(p => p.PayeeId == payeeId.Value)
            : await _unitOfWork.Purchases.GetAllAsync();

        return ListingOrder
            .OrderForListing(purchases, p => p.Date, p => p.CreatedAt)
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// Categoría sugerida para una contraparte, a partir de las compras
    /// anteriores con esa misma contraparte: se usa la categoría del item de
    /// mayor monto de la compra más reciente que tenga algún item con
    /// categoría. Devuelve null si no hay compras previas o si ninguna tiene
    /// un item con categoría asignada.
    ///
    /// <paramref name="excludePurchaseId"/>, para la pantalla de edición, deja
    /// afuera la compra que justamente se está editando.
    /// </summary>
    public async Task<Guid?> GetSuggestedCategoryForPayeeAsync(Guid payeeId, Guid? excludePurchaseId = null)
    {
        // When excludePurchaseId is null, the comparison is true for every purchase, so nothing is
        // excluded.
        var purchases = await _unitOfWork.Purchases.FindAsync(p => p.PayeeId == payeeId && p.Id != excludePurchaseId);
        var ordered = ListingOrder.OrderForListing(purchases, p => p.Date, p => p.CreatedAt).ToList();

        if (ordered.Count == 0)
        {
            return null;
        }

        var purchaseIds = ordered.Select(p => p.Id).ToList();
        // Items without a category are filtered out here, so MaxBy below returns null for
        // purchases that have none, and the loop moves on to the next older one.
        var itemsByPurchase = (await _unitOfWork.PurchaseItems.FindAsync(i => purchaseIds.Contains(i.PurchaseId) && i.CategoryId != null))
            .ToLookup(i => i.PurchaseId);

        foreach (var purchase in ordered)
        {
            // On a tie in Amount, MaxBy returns the first of the tied items.
            var biggestItem = itemsByPurchase[purchase.Id].MaxBy(i => i.Amount);
            if (biggestItem != null)
            {
                return biggestItem.CategoryId;
            }
        }

        return null;
    }

    /// <summary>
    /// Edita la compra y reconcilia sus items contra la vista: conserva los
    /// que ya existían (por su Id, así no se duplican al guardar), les
    /// actualiza los valores editables y agrega los nuevos; los que ya no
    /// estén se borran lógicamente.
    ///
    /// También lleva la contraparte y la descripción a los pagos y planes de
    /// cuotas de la compra y, si cambió la fecha, intenta mover la de los
    /// pagos; el resultado indica qué pasó con esas fechas.
    /// </summary>
    public async Task<PaymentDateSync> UpdateAsync(Purchase purchase, IReadOnlyList<PurchaseItem> newItems)
    {
        Validate(purchase, newItems);

        var existingItems = await _unitOfWork.PurchaseItems.FindAsync(i => i.PurchaseId == purchase.Id && !i.IsDeleted);
        var existingById = existingItems.ToDictionary(i => i.Id);
        // An item is kept only if its Id is non-empty and matches a live item of this purchase.
        // Any other Id is treated as new and gets a fresh Guid below, so a stale or foreign Id can
        // never clash on save.
        var keptIds = newItems.Where(i => i.Id != Guid.Empty && existingById.ContainsKey(i.Id)).Select(i => i.Id).ToHashSet();

        var now = DateTime.UtcNow;
        // Live items that the view no longer sends are soft-deleted with one shared timestamp.
        foreach (var removed in existingById.Values.Where(i => !keptIds.Contains(i.Id)))
        {
            removed.IsDeleted = true;
            removed.DeletedAt = now;
            _unitOfWork.PurchaseItems.Update(removed);
        }

        // If the purchase does not exist, this throws before anything is saved, but the item
        // deletions above are already marked on the unit of work.
        var tracked = await _unitOfWork.Purchases.GetByIdAsync(purchase.Id)
            ?? throw new InvalidOperationException("Compra no encontrada.");

        // These run before tracked.Date is overwritten below, because SyncPaymentDatesAsync needs
        // the stored date as the original to compare against.
        await PropagatePayeeToPaymentsAsync(purchase.Id, purchase.PayeeId);
        await PropagateDescriptionToPaymentsAsync(purchase);
        var dateSync = await SyncPaymentDatesAsync(purchase.Id, tracked.Date, purchase.Date);

        tracked.Description = purchase.Description;
        tracked.Date = purchase.Date;
        tracked.TotalAmount = purchase.TotalAmount;
        tracked.CurrencyId = purchase.CurrencyId;
        tracked.PayeeId = purchase.PayeeId;
        tracked.Notes = purchase.Notes;
        _unitOfWork.Purchases.Update(tracked);

        foreach (var item in newItems)
        {
            if (keptIds.Contains(item.Id))
            {
                var existing = existingById[item.Id];
                var changed = existing.Description != item.Description
                    || existing.Amount != item.Amount
                    || existing.CategoryId != item.CategoryId;

                // Unchanged items are not marked for update.
                if (!changed)
                {
                    continue;
                }

                existing.Description = item.Description;
                existing.Amount = item.Amount;
                existing.CategoryId = item.CategoryId;
                _unitOfWork.PurchaseItems.Update(existing);
            }
            else
            {
                // PurchaseId is forced to this purchase, whatever the view sent.
                item.PurchaseId = purchase.Id;
                item.Id = Guid.NewGuid();
                await _unitOfWork.PurchaseItems.AddAsync(item);
            }
        }

        await _unitOfWork.SaveChangesAsync();
        return dateSync;
    }

    // Los pagos solo se mueven a la nueva fecha si ninguno es una cuota,
    // todos comparten todavía la fecha original de la compra y ninguno
    // pertenece a un ciclo de facturación cerrado o validado; si no, se
    // avisa con el resultado y quedan como estaban.
    private async Task<PaymentDateSync> SyncPaymentDatesAsync(Guid purchaseId, DateTime originalDate, DateTime newDate)
    {
        // Only the calendar day is compared, so a change of time alone returns NotNeeded and the
        // payments stay where they are.
        if (originalDate.Date == newDate.Date)
        {
            return PaymentDateSync.NotNeeded;
        }

        var payments = (await _unitOfWork.Transactions.FindAsync(t => t.PurchaseId == purchaseId)).ToList();
        if (payments.Count == 0)
        {
            return PaymentDateSync.NotNeeded;
        }

        // One instalment, or one payment already moved off the purchase's original day, blocks the
        // move for every payment, so they all move together or none do.
        if (payments.Any(t => t.InstallmentPlanId.HasValue || t.Date.Date != originalDate.Date))
        {
            return PaymentDateSync.SkippedDiverging;
        }

        // Payments without a billing cycle never block the move. Only cycles that are actually
        // referenced are loaded.
        var cycleIds = payments.Where(t => t.BillingCycleId.HasValue).Select(t => t.BillingCycleId!.Value).ToHashSet();
        if (cycleIds.Count > 0)
        {
            var cycles = await _unitOfWork.BillingCycles.FindAsync(c => cycleIds.Contains(c.Id));
            if (cycles.Any(c => c.Status is BillingCycleStatus.Closed or BillingCycleStatus.Paid))
            {
                return PaymentDateSync.SkippedLockedCycle;
            }
        }

        foreach (var payment in payments)
        {
            // Payments take the full new value, time included, not just the day.
            payment.Date = newDate;
            _unitOfWork.Transactions.Update(payment);
        }

        return PaymentDateSync.Moved;
    }

    // Recalcula la descripción de cada pago de la compra a partir de la
    // descripción visible de la compra (con el nombre de su contraparte).
    // Las cuotas llevan además el sufijo con su número y el total de cuotas,
    // y los planes de cuotas toman la misma descripción de la compra.
    private async Task PropagateDescriptionToPaymentsAsync(Purchase purchase)
    {
        string? payeeName = purchase.PayeeId.HasValue
            ? (await _unitOfWork.Payees.GetByIdAsync(purchase.PayeeId.Value))?.DisplayName
            : null;
        var display = purchase.DisplayDescription(payeeName);

        var payments = (await _unitOfWork.Transactions.FindAsync(t => t.PurchaseId == purchase.Id)).ToList();

        var planIds = payments.Where(t => t.InstallmentPlanId.HasValue).Select(t => t.InstallmentPlanId!.Value).ToHashSet();
        var plans = planIds.Count > 0
            ? (await _unitOfWork.InstallmentPlans.FindAsync(p => planIds.Contains(p.Id))).ToDictionary(p => p.Id)
            : new Dictionary<Guid, InstallmentPlan>();

        foreach (var payment in payments)
        {
            string expected;
            // If the plan is not found, the payment falls back to the plain description with no
            // instalment suffix.
            if (payment.InstallmentPlanId.HasValue && plans.TryGetValue(payment.InstallmentPlanId.Value, out var plan))
            {
                // For example, "Super - cuota 3/12".
                expected = $"{display} - cuota {payment.InstallmentNumber}/{plan.NumberOfInstallments}";
            }
            else
            {
                expected = display;
            }

            if (payment.Description != expected)
            {
                payment.Description = expected;
                _unitOfWork.Transactions.Update(payment);
            }
        }

        // Plans get the description without the suffix.
        foreach (var plan in plans.Values.Where(p => p.Description != display))
        {
            plan.Description = display;
            _unitOfWork.InstallmentPlans.Update(plan);
        }
    }

    // Todos los pagos de una compra y sus planes de cuotas (si tienen)
    // toman la contraparte de la compra.
    private async Task PropagatePayeeToPaymentsAsync(Guid purchaseId, Guid? payeeId)
    {
        // Only payments whose payee differs are loaded, so plans are updated only when at least
        // one of their payments actually changed.
        var payments = await _unitOfWork.Transactions.FindAsync(t => t.PurchaseId == purchaseId && t.PayeeId != payeeId);

        var touchedPlanIds = new HashSet<Guid>();
        foreach (var payment in payments)
        {
            payment.PayeeId = payeeId;
            _unitOfWork.Transactions.Update(payment);
            if (payment.InstallmentPlanId.HasValue)
            {
                touchedPlanIds.Add(payment.InstallmentPlanId.Value);
            }
        }

        if (touchedPlanIds.Count == 0)
        {
            return;
        }

        var plans = await _unitOfWork.InstallmentPlans.FindAsync(p => touchedPlanIds.Contains(p.Id));
        foreach (var plan in plans)
        {
            plan.PayeeId = payeeId;
            _unitOfWork.InstallmentPlans.Update(plan);
        }
    }

    public async Task DeleteAsync(Guid id)
    {
        var purchase = await _unitOfWork.Purchases.GetByIdAsync(id)
            ?? throw new InvalidOperationException("Compra no encontrada.");

        var now = DateTime.UtcNow;

        // Items that were already deleted are skipped, so they keep their original DeletedAt.
        var items = await _unitOfWork.PurchaseItems.FindAsync(i => i.PurchaseId == id && !i.IsDeleted);
        foreach (var item in items)
        {
            item.IsDeleted = true;
            item.DeletedAt = now;
            _unitOfWork.PurchaseItems.Update(item);
        }

        // Los movimientos de cuenta generados a partir de la compra deben
        // seguir existiendo con su propia identidad (son pagos reales), solo
        // se desvinculan de la compra que los originó.
        var linkedTransactions = await _unitOfWork.Transactions.FindAsync(t => t.PurchaseId == id);
        foreach (var transaction in linkedTransactions)
        {
            transaction.PurchaseId = null;
            _unitOfWork.Transactions.Update(transaction);
        }

        // Attachments are unlinked but kept, in the same way as the transactions.
        var linkedAttachments = await _unitOfWork.Attachments.FindAsync(a => a.PurchaseId == id);
        foreach (var attachment in linkedAttachments)
        {
            attachment.PurchaseId = null;
            _unitOfWork.Attachments.Update(attachment);
        }

        purchase.IsDeleted = true;
        purchase.DeletedAt = now;
        _unitOfWork.Purchases.Update(purchase);

        await _unitOfWork.SaveChangesAsync();
    }

    private static void Validate(Purchase purchase, IEnumerable<PurchaseItem> items)
    {
        // The total and every item amount must each be strictly positive. Zero is rejected, and so
        // is an empty item list.
        if (purchase.TotalAmount <= 0)
        {
            throw new InvalidOperationException("El monto total debe ser mayor a cero.");
        }

        // Materialised once, so Count and Any do not enumerate a lazy sequence twice.
        var itemList = items as IList<PurchaseItem> ?? items.ToList();
        if (itemList.Count == 0)
        {
            throw new InvalidOperationException("La compra requiere al menos un item.");
        }

        if (itemList.Any(i => i.Amount <= 0))
        {
            throw new InvalidOperationException("Los montos de cada item deben ser mayores a cero.");
        }
    }
}
