using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

public class PortfolioService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly AccountService _accountService;
    private readonly ExchangeRateService _exchangeRateService;
    private readonly ITenantContext _tenantContext;

    public PortfolioService(IUnitOfWork unitOfWork, AccountService accountService, ExchangeRateService exchangeRateService, ITenantContext tenantContext)
    {
        _unitOfWork = unitOfWork;
        _accountService = accountService;
        _exchangeRateService = exchangeRateService;
        _tenantContext = tenantContext;
    }

    //This method sums up the total balance of all accounts in the portfolio
    public async Task<decimal> GetTotalBalanceAsync()
    {
        // With no tenant or no default currency this returns 0, which cannot be told apart from a
        // real zero balance.
        Tenant? tenant = await GetTenantAsync();
        if (tenant == null)
        {
            return 0m;
        }

        List<Account> accounts = (await _accountService.GetActiveAccountsAsync()).ToList();
        // Unlike the breakdowns, this includes credit-card accounts, so card debt lowers the total
        // and can make it negative.
        return await SumConvertedAsync(accounts, tenant.DefaultCurrencyId);
    }

    /// <summary>
    /// Spendable funds — what actually sits in the user's own-money accounts
    /// (<see cref="Account.CountsTowardAvailableFunds"/>). Credit-card balances
    /// are EXCLUDED: a purchase doesn't reduce available funds, the bill does
    /// when it's paid. Useless as a net-worth number, but it's the right figure
    /// for "how much can I spend?" — and, unlike <see cref="GetTotalBalanceAsync"/>,
    /// it never goes negative just because a card carries a debt.
    /// </summary>
    public async Task<decimal> GetAvailableBalanceAsync()
        => (await GetAvailableBreakdownAsync())?.Total ?? decimal.Zero;

    /// <summary>
    /// <see cref="GetAvailableBalanceAsync"/>'s full reconciliation: every non-card
    /// account, split by whether it counts as spendable, its balance per currency,
    /// and the rate used to add it in (null = no rate, not included).
    /// </summary>
    public async Task<AvailableFundsBreakdown?> GetAvailableBreakdownAsync()
    {
        Tenant? tenant = await GetTenantAsync();
        if (tenant == null)
        {
            return null;
        }

        List<AvailableFundsLine> included = [];
        List<AvailableFundsLine> excluded = [];

        // Credit cards are filtered out before splitting, so a card never appears in either list;
        // every other active account lands in exactly one of them.
        foreach (Account account in (await _accountService.GetActiveAccountsAsync()).Where(a => a.Type != AccountType.CreditCard).ToList())
        {
            List<AvailableFundsLine> destination = account.CountsTowardAvailableFunds() ? included : excluded;

            foreach ((Guid currencyId, decimal amount) in await _accountService.GetBalanceAsync(account))
            {
                // Zero balances are dropped so the reconciliation lists only currencies that
                // actually hold money.
                if (amount == decimal.Zero)
                {
                    continue;
                }

                // Default-currency amounts take rate 1 without a lookup. A null rate makes the
                // converted amount null, so the line is still listed but, per the summary, not
                // added into the total.
                decimal? rate = currencyId == tenant.DefaultCurrencyId
                    ? decimal.One
                    : await _exchangeRateService.GetRateAsync(currencyId, tenant.DefaultCurrencyId);

                destination.Add(new AvailableFundsLine(
                    account,
                    currencyId,
                    amount,
                    rate,
                    amount * rate));
            }
        }

        return new AvailableFundsBreakdown(tenant.DefaultCurrencyId, [.. included], [.. excluded]);
    }

    /// <summary>
    /// Balance sheet in the tenant's default currency, kept BROKEN DOWN by
    /// currency: assets (every non-card account's balance), exigible
    /// liabilities (credit-card balances, sign flipped) and what is still
    /// pending as financed on the cards' billing cycles. Each group is also
    /// converted to the default currency; amounts with no exchange rate are
    /// left out of the converted totals and counted as missing.
    /// </summary>
    /// <remarks>
    /// This deliberately IGNORES <see cref="Account.CountsTowardAvailableFunds"/>:
    /// that flag gates which accounts are *spendable*, which for net worth it
    /// must not — an account carved out of the spendable total (a savings pot)
    /// is still an asset.
    /// </remarks>
    public async Task<NetWorthBreakdown?> GetNetWorthAsync()
    {
        Tenant? tenant = await GetTenantAsync();
        if (tenant == null)
        {
            return null;
        }

        // Built per call on the same unit of work rather than injected.
        BillingCycleService billingCycles = new(_unitOfWork);
        Dictionary<Guid, decimal> assets = [];
        Dictionary<Guid, decimal> exigible = [];
        Dictionary<Guid, decimal> financed = [];

        // Static so it cannot capture tenant or loop state; it only folds signed amounts into the
        // given dictionary.
        static void Accumulate(Dictionary<Guid, decimal> into, IReadOnlyDictionary<Guid, decimal> amounts, decimal sign)
        {
            foreach ((Guid currency, decimal amount) in amounts)
            {
                // Sign is applied per amount: a card balance of -300 flips to +300 in exigible, so
                // liabilities read as positive debt.
                into[currency] = into.GetValueOrDefault(currency) + (sign * amount);
            }
        }

        foreach (Account account in await _accountService.GetActiveAccountsAsync())
        {
            IReadOnlyDictionary<Guid, decimal> balance = await _accountService.GetBalanceAsync(account);

            if (account.Type != AccountType.CreditCard)
            {
                Accumulate(assets, balance, 1m);
                continue;
            }

            Accumulate(exigible, balance, -1m);
            // Pending financed amounts come only from card billing cycles and are kept separate
            // from exigible, so the two are never merged into one figure.
            Accumulate(financed, await billingCycles.GetPendingFinancedAsync(account), 1m);
        }

        // One counter is shared by all three Convert calls, so it totals missing rates across
        // assets, exigible and financed; the same currency can be counted once per group.
        int missing = 0;

        async Task<decimal> Convert(IReadOnlyDictionary<Guid, decimal> byCurrency)
        {
            decimal total = 0m;
            foreach ((Guid currency, decimal amount) in byCurrency)
            {
                // Zero entries are skipped before any rate lookup, so a currency that nets to zero
                // neither costs a lookup nor counts as missing.
                if (amount == decimal.Zero)
                {
                    continue;
                }

                if (currency == tenant.DefaultCurrencyId)
                {
                    total += amount;
                    continue;
                }

                decimal? rate = await _exchangeRateService.GetRateAsync(currency, tenant.DefaultCurrencyId);
                if (rate.HasValue)
                {
                    total += amount * rate.Value;
                }
                else
                {
                    missing++;
                }
            }

            return total;
        }

        return new NetWorthBreakdown(
            tenant.DefaultCurrencyId,
            assets,
            exigible,
            financed,
            await Convert(assets),
            await Convert(exigible),
            await Convert(financed),
            missing);
    }

    private async Task<Tenant?> GetTenantAsync()
    {
        if (_tenantContext.TenantId == null)
        {
            return null;
        }

        Tenant? tenant = await _unitOfWork.Tenants.GetByIdAsync(_tenantContext.TenantId.Value);
        // An empty default currency is treated like no tenant, so every public total falls back to
        // zero or null instead of converting into an unset currency.
        return tenant == null || tenant.DefaultCurrencyId == Guid.Empty ? null : tenant;
    }

    private async Task<decimal> SumConvertedAsync(IEnumerable<Account> accounts, Guid targetCurrencyId)
    {
        decimal total = 0m;

        foreach (Account account in accounts)
        {
            IReadOnlyDictionary<Guid, decimal> balances = await _accountService.GetBalanceAsync(account);
            foreach ((Guid currencyId, decimal amount) in balances)
            {
                if (currencyId == targetCurrencyId)
                {
                    total += amount;
                    continue;
                }

                decimal? rate = await _exchangeRateService.GetRateAsync(currencyId, targetCurrencyId);
                // Amounts with no rate are dropped silently here; nothing records that the total
                // is incomplete.
                if (!rate.HasValue)
                {
                    continue;
                }

                total += amount * rate.Value;
            }
        }

        return total;
    }

    /// <summary>
    /// Converts into the caller's currency, not the tenant default, and needs no tenant. Skipped
    /// counts the currencies left out for lack of a rate.
    /// </summary>
    public async Task<AccountConvertedBalance> GetAccountConvertedBalanceAsync(Account account, Guid targetCurrencyId)
    {
        IReadOnlyDictionary<Guid, decimal> balances = await _accountService.GetBalanceAsync(account);
        decimal total = 0m;
        int skipped = 0;

        foreach ((Guid currencyId, decimal amount) in balances)
        {
            if (currencyId == targetCurrencyId)
            {
                total += amount;
                continue;
            }

            decimal? rate = await _exchangeRateService.GetRateAsync(currencyId, targetCurrencyId);
            if (!rate.HasValue)
            {
                skipped++;
                continue;
            }

            total += amount * rate.Value;
        }

        return new AccountConvertedBalance(total, skipped);
    }
}
