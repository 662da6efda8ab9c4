/*
 * Manages accounts through a unit of work: listing active ones, computing per-currency balances,
 * creating, editing, archiving, reactivating and soft-deleting accounts and their currencies. A
 * balance starts from each enabled currency's opening balance. Fixed-term accounts use the
 * deposit's current balance instead, credit cards hand off to the billing cycle service, and all
 * other accounts apply their transaction lines. Deletion needs the account to be archived and free
 * of linked records first. It then marks dependent rows deleted with one shared timestamp and
 * commits them in a single save.
 */
using System.Linq;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

namespace Lansanex.MyFinances.Core.Services;

public class AccountService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly BillingCycleService _billingCycleService;

    public AccountService(IUnitOfWork unitOfWork, BillingCycleService billingCycleService)
    {
        _unitOfWork = unitOfWork;
        _billingCycleService = billingCycleService;
    }

    public async Task<IEnumerable<Account>> GetActiveAccountsAsync()
    {
        return await _unitOfWork.Accounts.FindAsync(a => a.IsActive);
    }

    public async Task<IReadOnlyDictionary<Guid, decimal>> GetBalanceAsync(Account account)
    {
        var enabled = await _unitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == account.Id);
        // Keyed by currency id; ToDictionary throws if two enabled rows share a CurrencyId.
        var balances = enabled.ToDictionary(ac => ac.CurrencyId, ac => ac.OpeningBalance);
        if (account.Type == AccountType.FixedTerm)
        {
            var deposit = (await _unitOfWork.FixedTermDeposits.FindAsync(f => f.AccountId == account.Id)).FirstOrDefault();
            if (deposit == null)
            {
                // Without a deposit the opening balances are returned unchanged.
                return balances;
            }
            // Prefers the primary currency, else the first enabled one; the result then holds only
            // that single entry, dropping other opening balances.
            var currency = enabled.FirstOrDefault(ac => ac.IsPrimary) ?? enabled.FirstOrDefault();
            if (currency == null)
            {
                return balances;
            }
            return new Dictionary<Guid, decimal>
            {
                [currency.CurrencyId] = deposit.CurrentBalance()
            };
        }
        if (account.Type == AccountType.CreditCard)
        {
            // Card debt is derived by the billing cycle service starting from the opening
            // balances.
            return await _billingCycleService.GetCurrentDebtAsync(account, balances);
        }
        var lines = await _unitOfWork.TransactionLines.FindAsync(l => l.AccountId == account.Id);
        foreach (var line in lines)
        {
            // Credits add and debits subtract: opening 100, credit 50, debit 30 gives 120. A line
            // in a currency not enabled on the account starts from 0.
            var effect = line.EntryType == EntryType.Credit ? line.Amount : -line.Amount;
            balances[line.CurrencyId] = balances.GetValueOrDefault(line.CurrencyId) + effect;
        }
        return balances;
    }

    public async Task<Account> CreateAsync(Account account)
    {
        // Timestamp and active flag are set here, overriding whatever the caller passed.
        account.CreatedAt = DateTime.UtcNow;
        account.IsActive = true;
        await _unitOfWork.Accounts.AddAsync(account);
        await _unitOfWork.SaveChangesAsync();
        return account;
    }

    public async Task UpdateAsync(Account account)
    {
        _unitOfWork.Accounts.Update(account);
        await _unitOfWork.SaveChangesAsync();
    }

    public async Task ArchiveAsync(Guid accountId)
    {
        // A missing id throws rather than returning a result.
        var account = await _unitOfWork.Accounts.GetByIdAsync(accountId) ?? throw new InvalidOperationException("Cuenta no encontrada.");
        account.IsActive = false;
        _unitOfWork.Accounts.Update(account);
        await _unitOfWork.SaveChangesAsync();
    }

    public async Task ReactivateAsync(Guid accountId)
    {
        var account = await _unitOfWork.Accounts.GetByIdAsync(accountId) ?? throw new InvalidOperationException("Cuenta no encontrada.");
        account.IsActive = true;
        _unitOfWork.Accounts.Update(account);
        await _unitOfWork.SaveChangesAsync();
    }

    public async Task<DeleteResult> DeleteAsync(Guid accountId)
    {
        var account = await _unitOfWork.Accounts.GetByIdAsync(accountId) ?? throw new InvalidOperationException("Cuenta no encontrada.");
        // Active accounts are refused; the caller must archive first.
        if (account.IsActive)
        {
            return new DeleteResult(Success: false, "Archiva la cuenta antes de borrarla.");
        }
        // Counts bypass query filters but still exclude soft-deleted rows, so only live linked
        // records block deletion.
        int lines = await _unitOfWork.TransactionLines.CountIgnoringFiltersAsync(l => l.AccountId == accountId && !l.IsDeleted);
        int cycles = await _unitOfWork.BillingCycles.CountIgnoringFiltersAsync(c => c.CardAccountId == accountId && !c.IsDeleted);
        int plans = await _unitOfWork.InstallmentPlans.CountIgnoringFiltersAsync(p => p.CardAccountId == accountId && !p.IsDeleted);
        int subaccounts = await _unitOfWork.Accounts.CountIgnoringFiltersAsync(a => a.ParentAccountId == accountId && !a.IsDeleted);
        if (lines > 0 || cycles > 0 || plans > 0 || subaccounts > 0)
        {
            var linked = new List<string>();
            // Parts are listed in a fixed order: subaccounts, movements, billing cycles,
            // installment plans.
            if (subaccounts > 0)
            {
                linked.Add($"{subaccounts} subcuenta(s)");
            }
            if (lines > 0)
            {
                linked.Add($"{lines} movimiento(s)");
            }
            if (cycles > 0)
            {
                linked.Add($"{cycles} resumen(es)");
            }
            if (plans > 0)
            {
                linked.Add($"{plans} plan(es) de cuotas");
            }
            // Points the user to transactions when movements exist, otherwise to accounts.
            var route = lines > 0 ? "/transactions" : "/accounts";
            return new DeleteResult(Success: false, $"No se puede borrar \"{account.Name}\": tiene {string.Join(", ", linked)}. Borralos primero desde sus modulos.", route);
        }
        // One timestamp is shared by every row deleted in this call.
        DateTime now = DateTime.UtcNow;
        // Identifiers are soft-deleted along with each account currency that owns them.
        foreach (var accountCurrency in await _unitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == accountId))
        {
            foreach (var identifier in await _unitOfWork.AccountIdentifiers.FindAsync(i => i.AccountCurrencyId == accountCurrency.Id))
            {
                identifier.IsDeleted = true;
                identifier.DeletedAt = now;
                _unitOfWork.AccountIdentifiers.Update(identifier);
            }
            accountCurrency.IsDeleted = true;
            accountCurrency.DeletedAt = now;
            _unitOfWork.AccountCurrencies.Update(accountCurrency);
        }
        foreach (var permission in await _unitOfWork.AccountPermissions.FindAsync(p => p.AccountId == accountId))
        {
            permission.IsDeleted = true;
            permission.DeletedAt = now;
            _unitOfWork.AccountPermissions.Update(permission);
        }
        account.IsDeleted = true;
        account.DeletedAt = now;
        _unitOfWork.Accounts.Update(account);
        // Nothing is persisted until this single save, so all marks commit together.
        await _unitOfWork.SaveChangesAsync();
        return new DeleteResult(Success: true, null);
    }

    public async Task<DeleteResult> RemoveCurrencyAsync(Guid accountCurrencyId)
    {
        var ac = await _unitOfWork.AccountCurrencies.GetByIdAsync(accountCurrencyId) ?? throw new InvalidOperationException("Moneda de cuenta no encontrada.");
        // Unlike DeleteAsync, this count applies the normal query filters.
        int movements = await _unitOfWork.TransactionLines.CountAsync(l => l.AccountId == ac.AccountId && l.CurrencyId == ac.CurrencyId);
        if (movements > 0)
        {
            // A currency with any movements cannot be removed.
            return new DeleteResult(Success: false, $"No se puede quitar esta moneda: tiene {movements} movimiento(s) cargado(s).");
        }
        DateTime now = DateTime.UtcNow;
        foreach (var identifier in await _unitOfWork.AccountIdentifiers.FindAsync(i => i.AccountCurrencyId == ac.Id))
        {
            identifier.IsDeleted = true;
            identifier.DeletedAt = now;
            _unitOfWork.AccountIdentifiers.Update(identifier);
        }
        ac.IsDeleted = true;
        ac.DeletedAt = now;
        _unitOfWork.AccountCurrencies.Update(ac);
        await _unitOfWork.SaveChangesAsync();
        return new DeleteResult(Success: true, null);
    }

    /// <summary>
    /// BlockingMessage is null on success; BlockingRoute is set only when a route is supplied.
    /// </summary>
    public sealed record DeleteResult(bool Success, string? BlockingMessage, string? BlockingRoute = null);
}
