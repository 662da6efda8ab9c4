using System.Linq;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

public class AccountService
{
    private readonly IUnitOfWork unitOfWork;
    private readonly BillingCycleService billingCycleService;

    public AccountService(IUnitOfWork unitOfWork, BillingCycleService billingCycleService)
    {
        this.unitOfWork = unitOfWork;
        this.billingCycleService = billingCycleService;
    }

    public async Task<IEnumerable<global::Lansanex.MyFinances.Core.Entities.Account>> GetActiveAccountsAsync()
    {
        return await this.unitOfWork.Accounts.FindAsync(a => a.IsActive);
    }

    /// <summary>
    /// Balances are keyed by currency id and seeded from each enabled currency's opening balance,
    /// so a currency with no movements still appears with its opening amount.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetBalanceAsync(global::Lansanex.MyFinances.Core.Entities.Account account)
    {
        global::System.Collections.Generic.IEnumerable<global::Lansanex.MyFinances.Core.Entities.AccountCurrency> enabled = await this.unitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == account.Id);
        global::System.Collections.Generic.Dictionary<Guid, decimal> balances = enabled.ToDictionary(ac => ac.CurrencyId, ac => ac.OpeningBalance);
        // A fixed-term account reports a single figure: the deposit's current balance, under the
        // primary currency or, failing that, the first enabled one.
        if (account.Type == AccountType.FixedTerm)
        {
            FixedTermDeposit dep = (await this.unitOfWork.FixedTermDeposits.FindAsync(f => f.AccountId == account.Id)).FirstOrDefault();
            if (dep == null)
            {
                // With no deposit record the opening balances are returned unchanged.
                return balances;
            }
            global::Lansanex.MyFinances.Core.Entities.AccountCurrency currency = enabled.FirstOrDefault(ac => ac.IsPrimary) ?? enabled.FirstOrDefault();
            if (currency == null)
            {
                return balances;
            }
            // This replaces the seeded dictionary, so opening balances of other currencies on the
            // account are dropped.
            return new Dictionary<Guid, decimal>
            {
                [currency.CurrencyId] = dep.CurrentBalance()
            };
        }
        if (account.Type == AccountType.CreditCard)
        {
            // Credit cards hand the seeded balances to the billing cycle service instead of
            // summing lines here.
            return await this.billingCycleService.GetCurrentDebtAsync(account, balances);
        }
        global::System.Collections.Generic.IEnumerable<TransactionLine> lines = await this.unitOfWork.TransactionLines.FindAsync(l => l.AccountId == account.Id);
        foreach (TransactionLine line in lines)
        {
            // Credits add and every other entry type subtracts; e.g. opening 100, credit 50, debit
            // 30 gives 120.
            decimal effect = ((line.EntryType == EntryType.Credit) ? line.Amount : (-line.Amount));
            // A line in a currency not enabled on the account still gets an entry, starting from
            // zero.
            balances[line.CurrencyId] = balances.GetValueOrDefault(line.CurrencyId) + effect;
        }
        return balances;
    }

    public async Task<global::Lansanex.MyFinances.Core.Entities.Account> CreateAsync(global::Lansanex.MyFinances.Core.Entities.Account account)
    {
        // Creation always forces the timestamp and active flag, overriding whatever the caller
        // set.
        account.CreatedAt = DateTime.UtcNow;
        account.IsActive = true;
        await this.unitOfWork.Accounts.AddAsync(account);
        await this.unitOfWork.SaveChangesAsync();
        return account;
    }

    public async Task UpdateAsync(global::Lansanex.MyFinances.Core.Entities.Account account)
    {
        this.unitOfWork.Accounts.Update(account);
        await this.unitOfWork.SaveChangesAsync();
    }

    public async Task ArchiveAsync(Guid accountId)
    {
        global::Lansanex.MyFinances.Core.Entities.Account account = await this.unitOfWork.Accounts.GetByIdAsync(accountId) ?? throw new InvalidOperationException("Cuenta no encontrada.");
        account.IsActive = false;
        this.unitOfWork.Accounts.Update(account);
        await this.unitOfWork.SaveChangesAsync();
    }

    public async Task ReactivateAsync(Guid accountId)
    {
        global::Lansanex.MyFinances.Core.Entities.Account account = await this.unitOfWork.Accounts.GetByIdAsync(accountId) ?? throw new InvalidOperationException("Cuenta no encontrada.");
        account.IsActive = true;
        this.unitOfWork.Accounts.Update(account);
        await this.unitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Deletion is soft and needs two steps: the account must be archived first, and no linked
    /// records may remain.
    /// </summary>
    public async Task<DeleteResult> DeleteAsync(Guid accountId)
    {
        global::Lansanex.MyFinances.Core.Entities.Account account = await this.unitOfWork.Accounts.GetByIdAsync(accountId) ?? throw new InvalidOperationException("Cuenta no encontrada.");
        if (account.IsActive)
        {
            return new DeleteResult(Success: false, "Archiva la cuenta antes de borrarla.");
        }
        // Counts bypass query filters but exclude soft-deleted rows explicitly, so records on
        // archived or filtered accounts still block deletion.
        int lines = await this.unitOfWork.TransactionLines.CountIgnoringFiltersAsync(l => l.AccountId == accountId && !l.IsDeleted);
        int cycles = await this.unitOfWork.BillingCycles.CountIgnoringFiltersAsync(c => c.CardAccountId == accountId && !c.IsDeleted);
        int plans = await this.unitOfWork.InstallmentPlans.CountIgnoringFiltersAsync(p => p.CardAccountId == accountId && !p.IsDeleted);
        int subaccounts = await this.unitOfWork.Accounts.CountIgnoringFiltersAsync(a => a.ParentAccountId == accountId && !a.IsDeleted);
        if (lines > 0 || cycles > 0 || plans > 0 || subaccounts > 0)
        {
            List<string> list = new List<string>();
            if (subaccounts > 0)
            {
                list.Add($"{subaccounts} subcuenta(s)");
            }
            if (lines > 0)
            {
                list.Add($"{lines} movimiento(s)");
            }
            if (cycles > 0)
            {
                list.Add($"{cycles} resumen(es)");
            }
            if (plans > 0)
            {
                list.Add($"{plans} plan(es) de cuotas");
            }
            // Points the user to transactions when movements exist, since those usually have to be
            // removed first; otherwise to accounts.
            string route = ((lines > 0) ? "/transactions" : "/accounts");
            return new DeleteResult(Success: false, $"No se puede borrar \"{account.Name}\": tiene {string.Join(", ", list)}. Borralos primero desde sus modulos.", route);
        }
        // One timestamp is shared so every row removed in this call carries the same deletion
        // time.
        DateTime now = DateTime.UtcNow;
        // Identifiers are marked before their currency, and everything is saved in a single call
        // at the end.
        foreach (global::Lansanex.MyFinances.Core.Entities.AccountCurrency item in await this.unitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == accountId))
        {
            foreach (global::Lansanex.MyFinances.Core.Entities.AccountIdentifier id in await this.unitOfWork.AccountIdentifiers.FindAsync(i => i.AccountCurrencyId == item.Id))
            {
                id.IsDeleted = true;
                id.DeletedAt = now;
                this.unitOfWork.AccountIdentifiers.Update(id);
            }
            item.IsDeleted = true;
            item.DeletedAt = now;
            this.unitOfWork.AccountCurrencies.Update(item);
        }
        foreach (global::Lansanex.MyFinances.Core.Entities.AccountPermission perm in await this.unitOfWork.AccountPermissions.FindAsync(p => p.AccountId == accountId))
        {
            perm.IsDeleted = true;
            perm.DeletedAt = now;
            this.unitOfWork.AccountPermissions.Update(perm);
        }
        account.IsDeleted = true;
        account.DeletedAt = now;
        this.unitOfWork.Accounts.Update(account);
        await this.unitOfWork.SaveChangesAsync();
        return new DeleteResult(Success: true, null);
    }

    /// <summary>
    /// Only movements in this exact account and currency block removal; unlike account deletion
    /// this uses the filtered count.
    /// </summary>
    public async Task<DeleteResult> RemoveCurrencyAsync(Guid accountCurrencyId)
    {
        global::Lansanex.MyFinances.Core.Entities.AccountCurrency ac = await this.unitOfWork.AccountCurrencies.GetByIdAsync(accountCurrencyId) ?? throw new InvalidOperationException("Moneda de cuenta no encontrada.");
        int movements = await this.unitOfWork.TransactionLines.CountAsync(l => l.AccountId == ac.AccountId && l.CurrencyId == ac.CurrencyId);
        if (movements > 0)
        {
            return new DeleteResult(Success: false, $"No se puede quitar esta moneda: tiene {movements} movimiento(s) cargado(s).");
        }
        DateTime now = DateTime.UtcNow;
        foreach (global::Lansanex.MyFinances.Core.Entities.AccountIdentifier id in await this.unitOfWork.AccountIdentifiers.FindAsync(i => i.AccountCurrencyId == ac.Id))
        {
            id.IsDeleted = true;
            id.DeletedAt = now;
            this.unitOfWork.AccountIdentifiers.Update(id);
        }
        ac.IsDeleted = true;
        ac.DeletedAt = now;
        this.unitOfWork.AccountCurrencies.Update(ac);
        await this.unitOfWork.SaveChangesAsync();
        return new DeleteResult(Success: true, null);
    }

    /// <summary>
    /// BlockingMessage is null on success; BlockingRoute is set only when linked records block an
    /// account deletion.
    /// </summary>
    public sealed record DeleteResult(bool Success, string? BlockingMessage, string? BlockingRoute = null);
}
