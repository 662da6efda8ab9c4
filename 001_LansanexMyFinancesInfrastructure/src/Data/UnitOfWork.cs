/*
 * Groups one repository per entity type, all built on the single AppDbContext it receives, so one
 * save commits the changes made through any of them. Callers add, update or remove through the
 * repositories and then call SaveChangesAsync. ClearChangeTracker drops whatever is tracked, saved
 * or not, and Dispose ends the context for all of them.
 */
namespace Lansanex.MyFinances.Infrastructure.Data;

using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;

/// <summary>All repositories over one <see cref="AppDbContext"/>, so one save commits them all.</summary>
public class UnitOfWork : IUnitOfWork
{
    private readonly AppDbContext _db;

    /// <summary>
    /// Each repository is created here rather than injected, which ties them all to this context
    /// instance; a repository over another context would not be committed by this save.
    /// </summary>
    public UnitOfWork(AppDbContext db)
    {
        _db = db;
        Institutions = new Repository<Institution>(db);
        Accounts = new Repository<Account>(db);
        AccountPermissions = new Repository<AccountPermission>(db);
        Transactions = new Repository<Transaction>(db);
        TransactionLines = new Repository<TransactionLine>(db);
        Categories = new Repository<Category>(db);
        Currencies = new Repository<Currency>(db);
        ExchangeRates = new Repository<ExchangeRate>(db);
        FixedTermDeposits = new Repository<FixedTermDeposit>(db);
        Payees = new Repository<Payee>(db);
        PayeeAliases = new Repository<PayeeAlias>(db);
        InstallmentPlans = new Repository<InstallmentPlan>(db);
        BillingCycles = new Repository<BillingCycle>(db);
        Purchases = new Repository<Purchase>(db);
        PurchaseItems = new Repository<PurchaseItem>(db);
        PaycheckReceipts = new Repository<PaycheckReceipt>(db);
        Attachments = new Repository<Attachment>(db);
        AttachmentFiles = new Repository<AttachmentFile>(db);
        PaycheckItems = new Repository<PaycheckItem>(db);
        PaycheckAllocations = new Repository<PaycheckAllocation>(db);
        AccountCurrencies = new Repository<AccountCurrency>(db);
        AccountIdentifiers = new Repository<AccountIdentifier>(db);
        // Tenant is not a TenantEntity, but the repository only needs a class, so it works over
        // that set too.
        Tenants = new Repository<Tenant>(db);
    }

    public IRepository<Institution> Institutions { get; }
    public IRepository<Account> Accounts { get; }
    public IRepository<AccountPermission> AccountPermissions { get; }
    public IRepository<Transaction> Transactions { get; }
    public IRepository<TransactionLine> TransactionLines { get; }
    public IRepository<Category> Categories { get; }
    public IRepository<Currency> Currencies { get; }
    public IRepository<ExchangeRate> ExchangeRates { get; }
    public IRepository<FixedTermDeposit> FixedTermDeposits { get; }
    public IRepository<Payee> Payees { get; }
    public IRepository<PayeeAlias> PayeeAliases { get; }
    public IRepository<InstallmentPlan> InstallmentPlans { get; }
    public IRepository<BillingCycle> BillingCycles { get; }
    public IRepository<Purchase> Purchases { get; }
    public IRepository<PurchaseItem> PurchaseItems { get; }
    public IRepository<PaycheckReceipt> PaycheckReceipts { get; }
    public IRepository<Attachment> Attachments { get; }
    public IRepository<AttachmentFile> AttachmentFiles { get; }
    public IRepository<PaycheckItem> PaycheckItems { get; }
    public IRepository<PaycheckAllocation> PaycheckAllocations { get; }
    public IRepository<AccountCurrency> AccountCurrencies { get; }
    public IRepository<AccountIdentifier> AccountIdentifiers { get; }
    public IRepository<Tenant> Tenants { get; }

    /// <summary>
    /// Returns the number of state entries written; an exception thrown by the context's save
    /// reaches the caller unchanged.
    /// </summary>
    public Task<int> SaveChangesAsync() => _db.SaveChangesAsync();

    /// <summary>
    /// Detaches every tracked entity, unsaved additions and edits included, so a later GetByIdAsync
    /// no longer finds them in the tracker and reads the database instead.
    /// </summary>
    public void ClearChangeTracker() => _db.ChangeTracker.Clear();

    /// <summary>
    /// Disposes the shared context, after which none of the repositories can be used.
    /// </summary>
    public void Dispose() => _db.Dispose();
}
