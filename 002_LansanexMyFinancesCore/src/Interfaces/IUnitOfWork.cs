using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Interfaces;

public interface IUnitOfWork : IDisposable
{
    /// <summary>
    /// All repositories share one change tracker, so a single SaveChangesAsync commits changes
    /// across all of them together.
    /// </summary>
    IRepository<Institution> Institutions { get; }
    IRepository<Account> Accounts { get; }
    IRepository<AccountPermission> AccountPermissions { get; }
    IRepository<Transaction> Transactions { get; }
    IRepository<TransactionLine> TransactionLines { get; }
    IRepository<Category> Categories { get; }
    IRepository<Currency> Currencies { get; }
    IRepository<ExchangeRate> ExchangeRates { get; }
    IRepository<FixedTermDeposit> FixedTermDeposits { get; }
    IRepository<Payee> Payees { get; }
    IRepository<PayeeAlias> PayeeAliases { get; }
    IRepository<InstallmentPlan> InstallmentPlans { get; }
    IRepository<BillingCycle> BillingCycles { get; }
    IRepository<Purchase> Purchases { get; }
    IRepository<PurchaseItem> PurchaseItems { get; }
    IRepository<PaycheckReceipt> PaycheckReceipts { get; }
    IRepository<Attachment> Attachments { get; }
    IRepository<AttachmentFile> AttachmentFiles { get; }
    IRepository<PaycheckItem> PaycheckItems { get; }
    IRepository<PaycheckAllocation> PaycheckAllocations { get; }

    /// <summary>
    /// Per-account currency configuration <c>[Crypto]</c>.
    /// </summary>
    IRepository<AccountCurrency> AccountCurrencies { get; }
    IRepository<AccountIdentifier> AccountIdentifiers { get; }

    /// <summary>
    /// <c>Tenant</c> is not itself tenant-owned — the global query filter
    /// must never apply to it, and <c>SaveChangesAsync</c>'s stamping pass
    /// must never treat <c>TenantContext.TenantId</c> as its owner id (a
    /// tenant's id is the space, not an owner stamped onto the space).
    /// Used by the Recycle Bin's deleted-tenant list and restore endpoints
    /// (<c>TenantPurgeService</c>).
    /// </summary>
    IRepository<Tenant> Tenants { get; }

    /// <summary>
    /// Owner stamping happens here, so entities loaded with filters ignored must be cleared before
    /// this call.
    /// </summary>
    Task<int> SaveChangesAsync();

    /// <summary>
    /// Drops every entity currently tracked by the underlying DbContext,
    /// without persisting anything. Keeps entities loaded under one
    /// fetch's query filters from leaking into the next fetch's
    /// <c>SaveChangesAsync</c> call under a different filter context.
    /// </summary>
    void ClearChangeTracker();
}
