using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Builds report data from the unit of work. Amounts are converted to one target currency, and
/// accounts with no usable exchange rate are left out and counted rather than failing the report.
/// </summary>
public class ReportService
{
    /// <summary>
    /// Monto mínimo para que una categoría aparezca en los reportes por categoría.
    /// Filtra ruido de redondeo sin ocultar diferencias reales.
    /// </summary>
    private const decimal NetTolerance = 0.005m;

    private readonly IUnitOfWork _uow;
    private readonly ExchangeRateService _rates;

    public ReportService(IUnitOfWork unitOfWork, ExchangeRateService exchangeRateService)
    {
        _uow = unitOfWork;
        _rates = exchangeRateService;
    }

    /// <summary>
    /// Returns the set of account ids the given user may use as a report filter:
    /// all of their own accounts for <see cref="ReportAccountScope.Mine"/>, or their own
    /// accounts plus the ones they hold explicit, balance-visible permission on for
    /// <see cref="ReportAccountScope.AllAccessible"/>.
    /// </summary>
    public async Task<HashSet<Guid>> GetReportAccountIdsAsync(Guid userId, ReportAccountScope scope)
    {
        var accounts = (await _uow.Accounts.GetAllAsync()).ToList();
        var owned = accounts.Where(a => a.OwnerId == userId).Select(a => a.Id);

        if (scope == ReportAccountScope.Mine)
            return owned.ToHashSet();

        var withAccess = (await _uow.AccountPermissions.FindAsync(p => p.UserId == userId))
            .Where(p => p.CanSeeBalance)
            .Select(p => p.AccountId);

        // The set collapses an account that is both owned and shared with permission, so it
        // appears once.
        return owned.Concat(withAccess).ToHashSet();
    }

    /// <summary>
    /// Income and expense totals per calendar month in [<paramref name="from"/>, <paramref name="toExclusive"/>),
    /// ordered by month. Only months with activity appear. Lines of compensating categories are netted per
    /// month and category: a positive net counts as expense, a negative one as income.
    /// </summary>
    public async Task<MonthlyIncomeExpenseResult> GetIncomeExpenseByMonthAsync(
        DateTime from, DateTime toExclusive, Guid targetCurrencyId,
        IReadOnlySet<Guid>? allowedAccountIds = null)
    {
        var (debits, skippedDebits) = await AttributeByCategoryAsync(from, toExclusive, targetCurrencyId, allowedAccountIds, EntryType.Debit);
        var (credits, skippedCredits) = await AttributeByCategoryAsync(from, toExclusive, targetCurrencyId, allowedAccountIds, EntryType.Credit);
        // Lines in these categories are kept out of the plain income and expense sums below and
        // are netted on their own instead.
        var compensated = await GetCompensatedCategoryIdsAsync();

        // Accumulated per bucket: (income, expense).
        var months = new Dictionary<(int Year, int Month), (decimal Income, decimal Expense)>();
        void Add((int Year, int Month) key, decimal income, decimal expense)
        {
            var (i, e) = months.GetValueOrDefault(key);
            months[key] = (i + income, e + expense);
        }

        foreach (var d in debits.Where(a => !compensated.Contains(a.CategoryKey)))
            Add((d.Date.Year, d.Date.Month), 0m, d.Amount);
        foreach (var c in credits.Where(a => !compensated.Contains(a.CategoryKey)))
            Add((c.Date.Year, c.Date.Month), c.Amount, 0m);
        // Las categorías compensadoras netean débitos contra créditos por mes y categoría:
        // un neto positivo cuenta como gasto, uno negativo como ingreso y un neto cero sólo marca el mes.
        foreach (var group in debits.Where(a => compensated.Contains(a.CategoryKey)).Select(a => (a.Date, a.CategoryKey, a.Amount))
            .Concat(credits.Where(a => compensated.Contains(a.CategoryKey)).Select(a => (a.Date, a.CategoryKey, Amount: -a.Amount)))
            .GroupBy(x => (x.Date.Year, x.Date.Month, x.CategoryKey)))
        {
            var net = group.Sum(x => x.Amount);
            // Example: in one month a compensating category has debits of 50 and credits of 20,
            // giving a net of 30. That 30 counts as expense, and a net of -30 would count as 30 of
            // income.
            if (net > 0) Add((group.Key.Year, group.Key.Month), 0m, net);
            else if (net < 0) Add((group.Key.Year, group.Key.Month), -net, 0m);
            else months.TryAdd((group.Key.Year, group.Key.Month), (0m, 0m));
        }

        var rows = months
            .Select(kv => new MonthlyIncomeExpense(kv.Key.Year, kv.Key.Month, kv.Value.Income, kv.Value.Expense))
            .OrderBy(m => m.Year).ThenBy(m => m.Month)
            .ToList();

        // Union counts an account once, even when it lacked a rate on both the debit side and the
        // credit side.
        var skipped = skippedDebits.Union(skippedCredits).Count();
        return new MonthlyIncomeExpenseResult(rows, skipped);
    }

    public Task<CategoryExpenseResult> GetExpensesByCategoryAsync(
        DateTime from, DateTime toExclusive, Guid targetCurrencyId,
        IReadOnlySet<Guid>? allowedAccountIds = null)
        => GetByCategoryAsync(from, toExclusive, targetCurrencyId, allowedAccountIds, EntryType.Debit);

    public Task<CategoryExpenseResult> GetIncomeByCategoryAsync(
        DateTime from, DateTime toExclusive, Guid targetCurrencyId,
        IReadOnlySet<Guid>? allowedAccountIds = null)
        => GetByCategoryAsync(from, toExclusive, targetCurrencyId, allowedAccountIds, EntryType.Credit);

    /// <summary>
    /// The match is on the exact description text and requires a billing cycle, so a renamed or
    /// cycle-less payment is not recognised.
    /// </summary>
    private static bool IsCardStatementPayment(Transaction t)
        => t.BillingCycleId is not null && t.Description == BillingCycleService.PaymentDescription;

    private async Task<CategoryExpenseResult> GetByCategoryAsync(
        DateTime from, DateTime toExclusive, Guid targetCurrencyId,
        IReadOnlySet<Guid>? allowedAccountIds, EntryType entryType)
    {
        // Las líneas del tipo opuesto en categorías compensadoras restan dentro del reporte pedido.
        var (attributions, skippedAccounts) = await AttributeWithCompensationAsync(
            from, toExclusive, targetCurrencyId, allowedAccountIds, entryType);

        var categories = await _uow.Categories.GetAllAsync();
        var categoriesById = categories.ToDictionary(c => c.Id);

        var rows = attributions
            .GroupBy(a => a.CategoryKey)
            .Select(g => new CategoryExpense(
                g.Key == Guid.Empty ? null : g.Key,
                g.Key == Guid.Empty
                    ? "Sin categoria"
                    : categoriesById.TryGetValue(g.Key, out var c)
                        ? CategoryNames.DisplayName(c, categoriesById.Values)
                        : "Categoria eliminada",
                g.Sum(a => a.Amount)))
            .Where(r => r.Amount > NetTolerance)
            .OrderByDescending(r => r.Amount)
            .ToList();

        return new CategoryExpenseResult(rows, skippedAccounts);
    }

    /// <summary>
    /// Per-transaction contribution to one category (<c>null</c> for uncategorized) for the given
    /// entry type, compensation included. Keys are the transaction ids; values sum that
    /// transaction's attributed amounts in the target currency.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetCategoryContributionsAsync(
        DateTime from, DateTime toExclusive, Guid targetCurrencyId,
        IReadOnlySet<Guid> allowedAccountIds, EntryType entryType, Guid? categoryId)
    {
        // Maps null to Guid.Empty, matching how uncategorized attributions are keyed.
        var key = categoryId ?? Guid.Empty;
        var (attributions, _) = await AttributeWithCompensationAsync(
            from, toExclusive, targetCurrencyId, allowedAccountIds, entryType);
        return attributions
            .Where(a => a.CategoryKey == key)
            .GroupBy(a => a.TransactionId)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Amount));
    }

    private async Task<HashSet<Guid>> GetCompensatedCategoryIdsAsync()
    {
        return (await _uow.Categories.FindAsync(c => c.CompensatesInReports))
            .Select(c => c.Id)
            .ToHashSet();
    }

    private async Task<(List<CategoryAttribution> Attributions, int SkippedAccounts)> AttributeWithCompensationAsync(
        DateTime from, DateTime toExclusive, Guid targetCurrencyId,
        IReadOnlySet<Guid>? allowedAccountIds, EntryType entryType)
    {
        var (own, skippedOwn) = await AttributeByCategoryAsync(from, toExclusive, targetCurrencyId, allowedAccountIds, entryType);
        var compensated = await GetCompensatedCategoryIdsAsync();
        // With no compensating categories, the opposite entry type is never queried.
        if (compensated.Count == 0) return (own, skippedOwn.Count);

        var opposite = entryType == EntryType.Debit ? EntryType.Credit : EntryType.Debit;
        var (others, skippedOthers) = await AttributeByCategoryAsync(from, toExclusive, targetCurrencyId, allowedAccountIds, opposite);
        // Opposite-type lines in compensating categories are added negated. Example: in an expense
        // report, a debit of 50 and a credit of 20 in such a category sum to 30.
        own.AddRange(others
            .Where(a => compensated.Contains(a.CategoryKey))
            .Select(a => a with { Amount = -a.Amount }));
        // Skipped accounts from both passes are combined so that each account is counted once.
        return (own, skippedOwn.Union(skippedOthers).Count());
    }

    private async Task<(List<CategoryAttribution> Attributions, HashSet<Guid> SkippedAccounts)> AttributeByCategoryAsync(
        DateTime from, DateTime toExclusive, Guid targetCurrencyId,
        IReadOnlySet<Guid>? allowedAccountIds, EntryType entryType)
    {
        // Tarjeta-as-asset: un "Pago de resumen" (par débito bancario + crédito de tarjeta con el mismo monto)
        // mueve plata entre cuentas en vez de registrar gasto/ingreso real, así que se excluye de los reportes por
        // categoría.
        // Statement payments are removed before any line lookups, so neither side of the pair
        // reaches any category report.
        var txList = (await _uow.Transactions.FindAsync(t => t.Date >= from && t.Date < toExclusive))
            .Where(t => !IsCardStatementPayment(t)).ToList();
        var txDates = txList.ToDictionary(t => t.Id, t => t.Date);
        var txPurchaseId = txList.ToDictionary(t => t.Id, t => t.PurchaseId);
        var txIds = txDates.Keys.ToHashSet();

        // Filter by EntryType at the query layer. Skip transfer lines (Transferencia category) so moving
        // money between accounts doesn't read as either income or an expense.
        var lines = (await _uow.TransactionLines.FindAsync(l =>
            txIds.Contains(l.TransactionId) && l.EntryType == entryType &&
            l.CategoryId != SeedIds.CategoryTransferencia)).ToList();
        // A null filter means every account is included.
        if (allowedAccountIds is not null)
            lines = lines.Where(l => allowedAccountIds.Contains(l.AccountId)).ToList();

        // Las líneas sin categoría de una compra se reparten según las categorías de sus ítems.
        var purchaseIdsNeeded = lines
            .Where(l => l.CategoryId is null)
            .Select(l => txPurchaseId.GetValueOrDefault(l.TransactionId))
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToHashSet();
        // Purchases and items are only queried when some uncategorized line belongs to a purchase.
        var purchasesById = purchaseIdsNeeded.Count == 0 ? new Dictionary<Guid, Purchase>()
            : (await _uow.Purchases.FindAsync(p => purchaseIdsNeeded.Contains(p.Id))).ToDictionary(p => p.Id);
        var purchaseItemsByPurchaseId = purchaseIdsNeeded.Count == 0 ? new Dictionary<Guid, List<PurchaseItem>>()
            : (await _uow.PurchaseItems.FindAsync(i => purchaseIdsNeeded.Contains(i.PurchaseId)))
                .GroupBy(i => i.PurchaseId)
                .ToDictionary(g => g.Key, g => g.ToList());

        var skippedAccounts = new HashSet<Guid>();
        var attributions = new List<CategoryAttribution>();
        foreach (var line in lines)
        {
            // This lookup always succeeds because lines were fetched only for ids in this
            // dictionary.
            var date = txDates[line.TransactionId];
            var rateToTarget = decimal.One;
            if (line.CurrencyId != targetCurrencyId)
            {
                var rate = await _rates.GetRateAsync(line.CurrencyId, targetCurrencyId, date)
                           ?? await _rates.GetRateAsync(line.CurrencyId, targetCurrencyId);
                if (rate is null) { skippedAccounts.Add(line.AccountId); continue; }
                rateToTarget = rate.Value;
            }
            var amount = line.Amount * rateToTarget;

            // Uncategorized purchase line: split across the purchase items' categories in proportion
            // to each item's share of the purchase total.
            if (line.CategoryId is null && txPurchaseId.GetValueOrDefault(line.TransactionId) is Guid purchaseId
                && purchasesById.TryGetValue(purchaseId, out var purchase) && purchase.TotalAmount > 0
                && purchaseItemsByPurchaseId.TryGetValue(purchaseId, out var purchaseItems) && purchaseItems.Count > 0)
            {
                foreach (var purchaseItem in purchaseItems)
                    attributions.Add(new CategoryAttribution(line.TransactionId, purchaseItem.CategoryId ?? Guid.Empty, amount * (purchaseItem.Amount / purchase.TotalAmount), date));
            }
            else
            {
                // Categorized lines, and purchase lines with no usable purchase, total or items,
                // keep their own category or go uncategorized.
                attributions.Add(new CategoryAttribution(line.TransactionId, line.CategoryId ?? Guid.Empty, amount, date));
            }
        }
        return (attributions, skippedAccounts);
    }

    private sealed record CategoryAttribution(Guid TransactionId, Guid CategoryKey, decimal Amount, DateTime Date);

    /// <summary>
    /// Per-month net worth (activos - pasivos) for every calendar month in
    /// [<paramref name="windowStart"/>, <paramref name="windowEndExclusive"/>), plus the number of accounts
    /// skipped for lacking an exchange rate (mirrors <c>GetIncomeExpenseByMonthAsync</c>'s skipped count).
    /// </summary>
    /// <param name="windowStart">Inclusive. The first month emitted is this value's month.</param>
    /// <param name="windowEndExclusive">Exclusive. Months are emitted while their first day precedes this date.</param>
    /// <param name="targetCurrencyId">Currency every account currency is converted into.</param>
    /// <param name="allowedAccountIds">Restrict to a subset of accounts, or null for all.</param>
    public async Task<NetWorthResult> GetNetWorthByMonthAsync(
        DateTime windowStart, DateTime windowEndExclusive, Guid targetCurrencyId,
        IReadOnlySet<Guid>? allowedAccountIds = null)
    {
        // The net worth always covers this filtered set, whatever the window.
        var accounts = (await _uow.Accounts.GetAllAsync()).Where(a => allowedAccountIds is null || allowedAccountIds.Contains(a.Id)).ToList();
        var accountIds = accounts.Select(a => a.Id).ToHashSet();
        // Distinct count of accounts lacking an exchange rate at ANY point in the window (count the same
        // account once, regardless of how many months it was excluded from).
        var skippedAccounts = new HashSet<Guid>();

        // Null results are cached too, so a missing rate is looked up once per currency and day.
        var rateCache = new Dictionary<(Guid CurrencyId, DateOnly AsOf), decimal?>();
        async Task<decimal?> GetRate(Guid currencyId, DateTime asOfDate)
        {
            // Same-currency amounts need no rate, so they are never skipped.
            if (currencyId == targetCurrencyId) return 1m;
            var key = (currencyId, DateOnly.FromDateTime(asOfDate));
            if (rateCache.TryGetValue(key, out var cached)) return cached;
            var rate = await _rates.GetRateAsync(currencyId, targetCurrencyId, asOfDate)
                       ?? await _rates.GetRateAsync(currencyId, targetCurrencyId);
            rateCache[key] = rate;
            return rate;
        }

        // Per-month net delta across every account combined: opening balances in their opening month,
        // then (credit - debit) * rate over each month's lines.
        var monthDelta = new Dictionary<(int Year, int Month), decimal>();

        // Opening balances count as a delta in the month of their opening date. Balances opened
        // before the window feed the starting running total.
        foreach (var ac in await _uow.AccountCurrencies.FindAsync(ac => accountIds.Contains(ac.AccountId)))
        {
            var rate = await GetRate(ac.CurrencyId, ac.OpeningBalanceDate);
            if (rate is null) { skippedAccounts.Add(ac.AccountId); continue; }
            var key = (ac.OpeningBalanceDate.Year, ac.OpeningBalanceDate.Month);
            monthDelta[key] = monthDelta.GetValueOrDefault(key) + ac.OpeningBalance * rate.Value;
        }

        // There is no lower date bound, because history before the window is needed for the
        // opening running balance.
        var txDates = (await _uow.Transactions.FindAsync(t => t.Date < windowEndExclusive))
            .ToDictionary(t => t.Id, t => t.Date);
        var txIds = txDates.Keys.ToHashSet();
        var lines = await _uow.TransactionLines.FindAsync(l => txIds.Contains(l.TransactionId));
        foreach (var line in lines.Where(l => accountIds.Contains(l.AccountId)))
        {
            var date = txDates[line.TransactionId];
            var rate = await GetRate(line.CurrencyId, date);
            if (rate is null) { skippedAccounts.Add(line.AccountId); continue; }
            var key = (date.Year, date.Month);
            // Credits raise the running balance and debits lower it. Example: a credit of 100 at a
            // rate of 2 adds 200.
            var delta = line.EntryType == EntryType.Credit ? line.Amount * rate.Value : -line.Amount * rate.Value;
            monthDelta[key] = monthDelta.GetValueOrDefault(key) + delta;
        }

        // Running balance: sum of all deltas strictly before the window's first month, plus each in-window month's own
        // delta as we walk it.
        var firstMonth = new DateTime(windowStart.Year, windowStart.Month, 1);
        var running = monthDelta.Where(kv => new DateTime(kv.Key.Year, kv.Key.Month, 1) < firstMonth).Sum(kv => kv.Value);

        var months = new List<MonthlyNetWorth>();
        // The cursor starts at the first day of windowStart's month, so a mid-month start still
        // emits that whole month. Months with no delta repeat the previous running value.
        for (var cursor = firstMonth; cursor < windowEndExclusive; cursor = cursor.AddMonths(1))
        {
            running += monthDelta.GetValueOrDefault((cursor.Year, cursor.Month), 0m);
            months.Add(new MonthlyNetWorth(cursor.Year, cursor.Month, running));
        }

        return new NetWorthResult(months, skippedAccounts.Count);
    }
}
