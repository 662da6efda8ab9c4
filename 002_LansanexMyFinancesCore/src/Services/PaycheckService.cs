using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Orquesta el recibo de haberes: persiste el recibo, sus conceptos y destinos, y el
/// movimiento de deposito ligado en una unica operacion (SaveChangesAsync al final).
/// </summary>
public class PaycheckService
{
    private readonly IUnitOfWork _unitOfWork;

    // Nombre de la categoria de ingreso de sueldo; tambien se usa como descripcion del
    // movimiento de deposito. Se busca por nombre: si se renombra en BD, la busqueda
    // falla silenciosa.
    private const string SalaryCategoryName = "Sueldo";

    public PaycheckService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Crea el recibo con sus conceptos y destinos. Si se vincula un movimiento existente,
    /// solo se completa su Payee faltante y se le aplica la categoria a sus lineas; si no,
    /// se crea un movimiento de deposito con una linea de credito por destino.
    /// </summary>
    public async Task<PaycheckReceipt> CreateAsync(
        PaycheckReceipt receipt,
        IReadOnlyList<PaycheckItem> items,
        IReadOnlyList<PaycheckAllocation> allocations,
        Guid? transactionCategoryId = null,
        Guid? existingTransactionId = null)
    {
        // The net is the signed sum of the items. Example: 1000 pay minus 170 deductions gives
        // 830, which must be greater than zero.
        var net = items.Sum(i => i.Amount);
        Validate(items, allocations, net);

        if (existingTransactionId.HasValue)
        {
            // Throws if the movement does not exist, is deleted, or already belongs to a receipt.
            // In that case nothing has been added to the unit of work.
            var existing = await GetLinkableTransactionAsync(existingTransactionId.Value);
            // Only a missing Payee is filled in; a payee already on the linked movement is kept
            // even if it differs from the receipt's.
            if (existing.PayeeId == null) existing.PayeeId = receipt.PayeeId;
            _unitOfWork.Transactions.Update(existing);

            if (transactionCategoryId.HasValue)
            {
                var lines = await _unitOfWork.TransactionLines.FindAsync(
                    l => l.TransactionId == existing.Id && !l.IsDeleted);
                // El recibo no define tipo de cuenta: se marca la categoria en todas las
                // lineas; en la grilla de movimientos solo se ve/edita en la del depositante.
                foreach (var ln in lines)
                {
                    // Every line of the linked movement gets the category, including lines whose
                    // category was already set.
                    ln.CategoryId = transactionCategoryId;
                    _unitOfWork.TransactionLines.Update(ln);
                }
            }

            receipt.TransactionId = existing.Id;
            await AddReceiptAsync(receipt, items, allocations);
            // A single SaveChangesAsync persists the movement changes, the receipt and its
            // children together.
            await _unitOfWork.SaveChangesAsync();
            return receipt;
        }

        // Sin movimiento vinculado: se crea el movimiento de deposito, con una linea de
        // credito por destino marcada con transactionCategoryId, y se liga al recibo.
        var tx = new Transaction
        {
            Date = receipt.Date,
            Description = SalaryCategoryName,
            PayeeId = receipt.PayeeId,
            CreatedByUserId = receipt.CreatedByUserId,
            Lines = allocations.Select(a => new TransactionLine
            {
                AccountId = a.AccountId,
                CurrencyId = a.CurrencyId,
                Amount = a.Amount,
                EntryType = EntryType.Credit,
                CategoryId = transactionCategoryId,
                SettledAmount = a.SettledAmount,
            }).ToList()
        };
        await _unitOfWork.Transactions.AddAsync(tx);
        // The receipt takes tx.Id right after AddAsync, before SaveChangesAsync. This relies on
        // the Id being set on the entity once it is added.
        receipt.TransactionId = tx.Id;

        await AddReceiptAsync(receipt, items, allocations);
        await _unitOfWork.SaveChangesAsync();
        return receipt;
    }

    private async Task AddReceiptAsync(
        PaycheckReceipt receipt,
        IReadOnlyList<PaycheckItem> items,
        IReadOnlyList<PaycheckAllocation> allocations)
    {
        await _unitOfWork.PaycheckReceipts.AddAsync(receipt);

        foreach (var item in items)
        {
            item.PaycheckReceiptId = receipt.Id;
            await _unitOfWork.PaycheckItems.AddAsync(item);
        }

        foreach (var allocation in allocations)
        {
            allocation.PaycheckReceiptId = receipt.Id;
            await _unitOfWork.PaycheckAllocations.AddAsync(allocation);
        }
    }

    /// <summary>
    /// Actualiza el recibo, sus conceptos y destinos con los campos dados. Los hijos se
    /// reemplazan: soft-deleted + re-insertados con ids nuevos. Si hay un movimiento ligado
    /// y vigente, se le actualizan fecha y Payee y sus lineas se reemplazan por una linea de
    /// credito por destino. Devuelve el recibo actualizado.
    /// </summary>
    // `depositCategoryId` es la categoria concreta del depositante (lo que el usuario eligio
    // en el dropdown del recibo); se aplica tal cual a las lineas nuevas, aun si es null.
    public async Task<PaycheckReceipt> UpdateAsync(
        Guid id,
        DateTime date,
        Guid currencyId,
        Guid? payeeId,
        string? notes,
        IReadOnlyList<PaycheckItem> items,
        IReadOnlyList<PaycheckAllocation> allocations,
        Guid? depositCategoryId)
    {
        // Validation runs before the receipt is loaded. So a missing id with bad items reports the
        // validation error, not "not found".
        Validate(items, allocations, items.Sum(i => i.Amount));

        var receipt = await _unitOfWork.PaycheckReceipts.GetByIdAsync(id)
            ?? throw new InvalidOperationException("Recibo no encontrado.");

        receipt.Date = date;
        receipt.CurrencyId = currencyId;
        receipt.PayeeId = payeeId;
        receipt.Notes = notes;
        _unitOfWork.PaycheckReceipts.Update(receipt);

        var now = DateTime.UtcNow;

        var oldItems = await _unitOfWork.PaycheckItems.FindAsync(i => i.PaycheckReceiptId == id && !i.IsDeleted);
        foreach (var item in oldItems)
        {
            item.IsDeleted = true;
            item.DeletedAt = now;
            _unitOfWork.PaycheckItems.Update(item);
        }

        var oldAllocations = await _unitOfWork.PaycheckAllocations.FindAsync(a => a.PaycheckReceiptId == id && !a.IsDeleted);
        foreach (var allocation in oldAllocations)
        {
            allocation.IsDeleted = true;
            allocation.DeletedAt = now;
            _unitOfWork.PaycheckAllocations.Update(allocation);
        }

        foreach (var item in items)
        {
            // Incoming children get new ids so that they do not collide with the rows just
            // soft-deleted. Any Id the caller sent is overwritten.
            item.Id = Guid.NewGuid();
            item.PaycheckReceiptId = id;
            await _unitOfWork.PaycheckItems.AddAsync(item);
        }

        foreach (var allocation in allocations)
        {
            allocation.Id = Guid.NewGuid();
            allocation.PaycheckReceiptId = id;
            await _unitOfWork.PaycheckAllocations.AddAsync(allocation);
        }

        // If the linked movement is missing or already deleted, only the receipt and its children
        // are updated. No error is raised and no new movement is created.
        if (receipt.TransactionId.HasValue)
        {
            var tx = await _unitOfWork.Transactions.GetByIdAsync(receipt.TransactionId.Value);
            if (tx != null && !tx.IsDeleted)
            {
                tx.Date = date;
                tx.PayeeId = payeeId;
                _unitOfWork.Transactions.Update(tx);

                var oldLines = await _unitOfWork.TransactionLines.FindAsync(
                    l => l.TransactionId == tx.Id && !l.IsDeleted);
                // Old lines are soft-deleted and new credit lines are built from the allocations.
                // This happens even if the movement was linked from an existing deposit, so its
                // original lines are replaced.
                foreach (var line in oldLines.ToList())
                {
                    line.IsDeleted = true;
                    line.DeletedAt = now;
                    _unitOfWork.TransactionLines.Update(line);
                }

                foreach (var allocation in allocations)
                {
                    await _unitOfWork.TransactionLines.AddAsync(new TransactionLine
                    {
                        TransactionId = tx.Id,
                        AccountId = allocation.AccountId,
                        CurrencyId = allocation.CurrencyId,
                        Amount = allocation.Amount,
                        EntryType = EntryType.Credit,
                        CategoryId = depositCategoryId,
                        SettledAmount = allocation.SettledAmount,
                    });
                }
            }
        }

        await _unitOfWork.SaveChangesAsync();
        return receipt;
    }

    /// <summary>
    /// Categoria de deposito por defecto: la ya usada en los depositos de los ultimos
    /// recibos vinculados; si no hay, la categoria Sueldo de 'income' por nombre
    /// (null si no existe).
    /// </summary>
    public async Task<Guid?> GetDefaultDepositCategoryIdAsync()
    {
        // Receipts are filtered in the query but sorted and limited in memory. Deleted receipts
        // are left out by the global filter.
        var recentReceipts = (await _unitOfWork.PaycheckReceipts.FindAsync(r => r.TransactionId != null))
            .OrderByDescending(r => r.Date).Take(5).ToList();
        foreach (var recent in recentReceipts)
        {
            var lines = await _unitOfWork.TransactionLines.FindAsync(
                l => l.TransactionId == recent.TransactionId && !l.IsDeleted && l.CategoryId != null);
            // This takes the category of the first categorised line of the newest linked receipt
            // that has one. The five receipts are checked in date order, so older ones only matter
            // if newer ones have no categorised lines.
            var used = lines.Select(l => l.CategoryId).FirstOrDefault();
            if (used.HasValue) return used;
        }

        var candidates = await _unitOfWork.Categories.FindAsync(c =>
            c.IsActive && c.Group == CategoryGroup.Income &&
            (c.Name == SalaryCategoryName));
        return candidates.Select(c => (Guid?)c.Id).FirstOrDefault();
    }

    /// <summary>
    /// Devuelve la categoria ya seteada en las lineas del movimiento de deposito ligado al
    /// recibo; null si el recibo no tiene movimiento o sus lineas no tienen categoria.
    /// </summary>
    public async Task<Guid?> GetDepositCategoryIdAsync(PaycheckReceipt receipt)
    {
        if (receipt.TransactionId is Guid txId)
        {
            var lines = await _unitOfWork.TransactionLines.FindAsync(
                l => l.TransactionId == txId && !l.IsDeleted && l.CategoryId != null);
            return lines.Select(l => l.CategoryId).FirstOrDefault();
        }
        return null;
    }

    // Valida que el movimiento a vincular exista, no este borrado y no este vinculado ya a otro recibo.
    private async Task<Transaction> GetLinkableTransactionAsync(Guid transactionId)
    {
        var tx = await _unitOfWork.Transactions.GetByIdAsync(transactionId);
        if (tx == null || tx.IsDeleted)
            throw new InvalidOperationException("El movimiento a vincular no existe.");
        var linked = await _unitOfWork.PaycheckReceipts.FindAsync(r => r.TransactionId == transactionId);
        if (linked.Any())
            throw new InvalidOperationException("Ese movimiento ya esta vinculado a otro recibo.");
        return tx;
    }

    /// <summary>Recibo con sus conceptos y destinos, o null si no existe.</summary>
    public async Task<PaycheckReceipt?> GetByIdAsync(Guid id)
    {
        var receipt = await _unitOfWork.PaycheckReceipts.GetByIdAsync(id);
        if (receipt == null)
            return null;

        // Children are loaded through the global IsDeleted filter. After an update, this list holds
        // only the replacements, not the soft-deleted old rows.
        receipt.Items = (await _unitOfWork.PaycheckItems.FindAsync(i => i.PaycheckReceiptId == id)).ToList();
        receipt.Allocations = (await _unitOfWork.PaycheckAllocations.FindAsync(a => a.PaycheckReceiptId == id)).ToList();
        return receipt;
    }

    /// <summary>
    /// Recibos recientes, opcionalmente de un empleador (payeeId).
    /// El filtro por payee se aplica en la consulta.
    /// </summary>
    public async Task<IEnumerable<PaycheckReceipt>> GetRecentAsync(Guid? payeeId = null, int count = 20)
    {
        IEnumerable<PaycheckReceipt> source;
        if (payeeId.HasValue)
            source = await _unitOfWork.PaycheckReceipts.FindAsync(r => r.PayeeId == payeeId.Value);
        else
            source = await _unitOfWork.PaycheckReceipts.GetAllAsync();
        // When payeeId is null, every receipt is loaded and sorted in memory. Deleted receipts are
        // left out by the global filter.
        return source.OrderByDescending(r => r.Date).Take(count).ToList();
    }

    /// <summary>
    /// Soft delete del recibo con sus conceptos y destinos. Con deleteTransaction (por
    /// defecto) tambien borra el movimiento ligado y sus lineas.
    /// </summary>
    public async Task DeleteAsync(Guid id, bool deleteTransaction = true)
    {
        var receipt = await _unitOfWork.PaycheckReceipts.GetByIdAsync(id)
            ?? throw new InvalidOperationException("Recibo no encontrado.");

        var now = DateTime.UtcNow;

        // Like UpdateAsync, this finds children through the IsDeleted filter, so children
        // already soft-deleted keep their DeletedAt.
        var items = await _unitOfWork.PaycheckItems.FindAsync(i => i.PaycheckReceiptId == id);
        foreach (var item in items)
        {
            item.IsDeleted = true;
            item.DeletedAt = now;
            _unitOfWork.PaycheckItems.Update(item);
        }

        var allocations = await _unitOfWork.PaycheckAllocations.FindAsync(a => a.PaycheckReceiptId == id);
        foreach (var allocation in allocations)
        {
            allocation.IsDeleted = true;
            allocation.DeletedAt = now;
            _unitOfWork.PaycheckAllocations.Update(allocation);
        }

        // With deleteTransaction false, the movement survives but the deleted receipt keeps its
        // TransactionId. GetLinkableTransactionAsync and GetLinkableDepositsAsync do not filter
        // deleted receipts, so that movement stays unlinkable.
        if (deleteTransaction && receipt.TransactionId is Guid txId)
        {
            var tx = await _unitOfWork.Transactions.GetByIdAsync(txId);
            // A movement that is already deleted is deleted again here. Its lines are filtered by
            // !IsDeleted, so earlier deleted lines keep their own DeletedAt.
            if (tx != null)
            {
                var lines = await _unitOfWork.TransactionLines.FindAsync(l => l.TransactionId == tx.Id && !l.IsDeleted);
                foreach (var line in lines.ToList())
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

        receipt.IsDeleted = true;
        receipt.DeletedAt = now;
        _unitOfWork.PaycheckReceipts.Update(receipt);

        await _unitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Movimientos cercanos a la fecha dada (+/- days), para vincular un recibo a un
    /// deposito ya cargado en vez de generar un movimiento nuevo. Se excluyen los de
    /// compras, cuotas y ciclos de facturacion, los ya vinculados a otro recibo y los que
    /// tengan alguna linea que no sea un credito o que sea una transferencia. Se ordenan por
    /// cercania a la fecha y devuelven, por movimiento, sus lineas (para mostrar
    /// cuenta/monto y aplicar el vinculo).
    /// </summary>
    public async Task<IReadOnlyList<(Transaction Transaction, IReadOnlyList<TransactionLine> Lines)>>
        GetLinkableDepositsAsync(DateTime around, int days = 45)
    {
        // Acotar en la query por el rango pedido: evita cargar el historico completo en memoria.
        var from = around.Date.AddDays(-days);
        // The upper bound is exclusive and one day past the window, so a deposit on the last day
        // is included at any time of day. Example: around = 10 March, days = 45 gives from = 24
        // January 00:00 and to = 25 April 00:00.
        var to = around.Date.AddDays(days + 1);
        var candidates = (await _unitOfWork.Transactions.FindAsync(
            t => t.Date >= from && t.Date < to && t.PurchaseId == null
              && t.InstallmentPlanId == null && t.BillingCycleId == null)).ToList();

        // Returning early skips the receipt and line queries when the window has no movements.
        if (candidates.Count == 0) return Array.Empty<(Transaction, IReadOnlyList<TransactionLine>)>();

        // Ids de movimientos ya vinculados a un recibo (uno a uno).
        var linked = (await _unitOfWork.PaycheckReceipts.FindAsync(r => r.TransactionId != null))
            .Select(r => r.TransactionId!.Value).ToHashSet();

        // Lineas de todos los candidatos en UNA sola query IN (en vez de N queries).
        var ids = candidates.Select(t => t.Id).ToHashSet();
        // Lines are loaded through the global IsDeleted filter, so deleted lines don't count in the
        // credit and transfer check.
        var linesAll = await _unitOfWork.TransactionLines.FindAsync(l => ids.Contains(l.TransactionId));
        var linesByTx = linesAll.GroupBy(l => l.TransactionId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<TransactionLine>)g.ToList());

        // A candidate with no lines at all is dropped, because TryGetValue fails for it. One
        // non-credit line, or one line in the transfer category, also drops the whole movement.
        return candidates
            .Where(t => !linked.Contains(t.Id)
                && linesByTx.TryGetValue(t.Id, out var lines) && lines.All(l =>
                    l.EntryType == EntryType.Credit &&
                    (l.CategoryId is null ||
                    l.CategoryId != SeedIds.CategoryTransferencia)))
            .OrderBy(t => Math.Abs((t.Date.Date - around.Date).TotalDays))
            .ThenByDescending(t => t.CreatedAt)
            .Select(t => (Transaction: t, Lines: linesByTx[t.Id]))
            .ToList();
    }

    /// <summary>
    /// Un recibo es valido si trae al menos un concepto, cada concepto con monto distinto
    /// de cero (se permiten lineas positivas y negativas) y descripcion no vacia, un neto
    /// mayor a cero y al menos un destino, cada uno con cuenta y monto estrictamente positivo.
    /// Lanza InvalidOperationException si no se cumple.
    /// </summary>
    private static void Validate(IEnumerable<PaycheckItem> items, IEnumerable<PaycheckAllocation> allocations,
        decimal net)
    {
        // The cast avoids enumerating a list twice. Any other enumerable is materialised once
        // here.
        var itemList = items as IList<PaycheckItem> ?? items.ToList();
        if (itemList.Count == 0)
            throw new InvalidOperationException("El recibo requiere al menos un concepto.");
        if (itemList.Any(i => i.Amount == 0))
            throw new InvalidOperationException("Cada concepto debe tener un monto distinto de cero.");
        if (itemList.Any(i => string.IsNullOrWhiteSpace(i.Description)))
            throw new InvalidOperationException("Cada concepto requiere una descripcion.");
        if (net <= 0)
            throw new InvalidOperationException("El neto del recibo debe ser mayor a cero.");

        var allocList = allocations as IList<PaycheckAllocation> ?? allocations.ToList();
        if (allocList.Count == 0)
            throw new InvalidOperationException("El recibo requiere al menos un destino (cuenta).");
        if (allocList.Any(a => a.AccountId == Guid.Empty))
            throw new InvalidOperationException("Cada destino requiere una cuenta.");
        // The sum of allocations is not checked against the net, so destinations can add up to
        // more or less than the items.
        if (allocList.Any(a => a.Amount <= 0))
            throw new InvalidOperationException("Cada destino debe tener un monto mayor a cero.");
    }
}
