/*
 * Maps the finance entities onto one EF Core model and runs every save through a fixed pipeline.
 * OnModelCreating declares the relationships, mostly through the Fk helper. It then uses
 * reflection to attach the private generic Filter to each TenantEntity type, and gives three
 * shared reference types their own filter and seed rows. Both SaveChanges overrides run the same
 * steps in order: Stamp inspects the tracked entries and collects ids, the base save writes them,
 * ForgetDeleted detaches soft-deleted entries, and Notify passes the ids to the injected
 * ISyncTrigger.
 */
namespace Lansanex.MyFinances.Infrastructure.Data;

using System.Linq.Expressions;
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The database of one device (SQLite on the client). Every tenant-owned row goes through two
/// query filters: its space and soft delete; system currencies, institutions and categories are
/// visible to every space. Saving stamps the owner space and UpdatedAt and tells the sync trigger
/// which ids changed, except while <see cref="SyncSuppressor"/> is active (server rows being applied).
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// Seed values must not change between model builds, so every seeded row gets this fixed
    /// UpdatedAt rather than the current time.
    /// </summary>
    private static readonly DateTime SeedTime = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private readonly ITenantContext _tenant;
    private readonly ISyncTrigger _sync;

    public AppDbContext(DbContextOptions<AppDbContext> options, ITenantContext tenant, ISyncTrigger sync)
        : base(options)
    {
        _tenant = tenant;
        _sync = sync;
    }

    /// <summary>Read by the query filters on every query.</summary>
    public Guid? CurrentTenantId => _tenant.TenantId;

    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<AccountCurrency> AccountCurrencies => Set<AccountCurrency>();
    public DbSet<AccountIdentifier> AccountIdentifiers => Set<AccountIdentifier>();
    public DbSet<AccountPermission> AccountPermissions => Set<AccountPermission>();
    public DbSet<Attachment> Attachments => Set<Attachment>();
    public DbSet<AttachmentFile> AttachmentFiles => Set<AttachmentFile>();
    public DbSet<BillingCycle> BillingCycles => Set<BillingCycle>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Currency> Currencies => Set<Currency>();
    public DbSet<ExchangeRate> ExchangeRates => Set<ExchangeRate>();
    public DbSet<FixedTermDeposit> FixedTermDeposits => Set<FixedTermDeposit>();
    public DbSet<InstallmentPlan> InstallmentPlans => Set<InstallmentPlan>();
    public DbSet<Institution> Institutions => Set<Institution>();
    public DbSet<PayeeAlias> PayeeAliases => Set<PayeeAlias>();
    public DbSet<Payee> Payees => Set<Payee>();
    public DbSet<PaycheckAllocation> PaycheckAllocations => Set<PaycheckAllocation>();
    public DbSet<PaycheckItem> PaycheckItems => Set<PaycheckItem>();
    public DbSet<PaycheckReceipt> PaycheckReceipts => Set<PaycheckReceipt>();
    public DbSet<PurchaseItem> PurchaseItems => Set<PurchaseItem>();
    public DbSet<Purchase> Purchases => Set<Purchase>();
    public DbSet<TransactionLine> TransactionLines => Set<TransactionLine>();
    public DbSet<Transaction> Transactions => Set<Transaction>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Tenant is not a TenantEntity, so the reflection loop below never gives it a query
        // filter, and Stamp never touches it.
        b.Entity<Tenant>();

        // Filled by the services that load them; children are saved through their own repositories.
        b.Entity<PaycheckReceipt>().Ignore(p => p.Items).Ignore(p => p.Allocations);
        b.Entity<Payee>().Ignore(p => p.Aliases);

        // Restrict means a hard delete of a transaction that still has lines fails instead of
        // cascading to them.
        b.Entity<Transaction>().HasMany(t => t.Lines).WithOne().HasForeignKey(l => l.TransactionId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<Transaction>().HasOne(t => t.InstallmentPlan).WithMany().HasForeignKey(t => t.InstallmentPlanId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<Purchase>().HasMany(p => p.Items).WithOne().HasForeignKey(i => i.PurchaseId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<Attachment>().HasMany(a => a.Files).WithOne(f => f.Attachment).HasForeignKey(f => f.AttachmentId).OnDelete(DeleteBehavior.Restrict);

        Fk<Account, Institution>(b, a => a.InstitutionId);
        Fk<Account, Account>(b, a => a.ParentAccountId);
        Fk<AccountCurrency, Account>(b, c => c.AccountId);
        Fk<AccountCurrency, Currency>(b, c => c.CurrencyId);
        Fk<AccountIdentifier, AccountCurrency>(b, i => i.AccountCurrencyId);
        Fk<AccountPermission, Account>(b, p => p.AccountId);
        Fk<Attachment, Purchase>(b, a => a.PurchaseId);
        Fk<BillingCycle, Account>(b, c => c.CardAccountId);
        Fk<Category, Category>(b, c => c.ParentCategoryId);
        Fk<ExchangeRate, Currency>(b, r => r.FromCurrencyId);
        // ExchangeRate has two keys to Currency; each call adds a separate relationship without
        // navigations.
        Fk<ExchangeRate, Currency>(b, r => r.ToCurrencyId);
        Fk<FixedTermDeposit, Account>(b, d => d.AccountId);
        Fk<InstallmentPlan, Account>(b, p => p.CardAccountId);
        Fk<InstallmentPlan, Currency>(b, p => p.CurrencyId);
        Fk<InstallmentPlan, Payee>(b, p => p.PayeeId);
        Fk<PaycheckAllocation, PaycheckReceipt>(b, a => a.PaycheckReceiptId);
        Fk<PaycheckAllocation, Account>(b, a => a.AccountId);
        Fk<PaycheckAllocation, Currency>(b, a => a.CurrencyId);
        Fk<PaycheckItem, PaycheckReceipt>(b, i => i.PaycheckReceiptId);
        Fk<PaycheckItem, Category>(b, i => i.CategoryId);
        // PaycheckReceipt.TransactionId has no enforced key: a reset deletes transactions first.
        Fk<PaycheckReceipt, Currency>(b, p => p.CurrencyId);
        Fk<PaycheckReceipt, Payee>(b, p => p.PayeeId);
        Fk<PayeeAlias, Payee>(b, a => a.PayeeId);
        Fk<Purchase, Currency>(b, p => p.CurrencyId);
        Fk<Purchase, Payee>(b, p => p.PayeeId);
        Fk<PurchaseItem, Category>(b, i => i.CategoryId);
        Fk<Transaction, Payee>(b, t => t.PayeeId);
        Fk<Transaction, BillingCycle>(b, t => t.BillingCycleId);
        Fk<Transaction, Purchase>(b, t => t.PurchaseId);
        Fk<TransactionLine, Account>(b, l => l.AccountId);
        Fk<TransactionLine, Currency>(b, l => l.CurrencyId);
        Fk<TransactionLine, Category>(b, l => l.CategoryId);

        // Only types already registered in the model are scanned. The list is materialised first,
        // so configuring a filter does not happen while the model's entity types are being
        // enumerated.
        foreach (var type in b.Model.GetEntityTypes().Select(t => t.ClrType).Where(t => t.IsSubclassOf(typeof(TenantEntity))).ToList())
        {
            // nameof keeps the lookup tied to the private instance method. It is invoked on this
            // instance, so the filter lambda refers to this context's CurrentTenantId.
            GetType().GetMethod(nameof(Filter), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(type).Invoke(this, [b]);
        }
        // A later HasQueryFilter call on the same type replaces an earlier one, so this filter is
        // the one in effect for these three types. With no tenant (CurrentTenantId null), only
        // system rows that are not deleted come back.
        b.Entity<Currency>().HasQueryFilter(e => !e.IsDeleted && (e.IsSystem || e.TenantId == CurrentTenantId));
        b.Entity<Institution>().HasQueryFilter(e => !e.IsDeleted && (e.IsSystem || e.TenantId == CurrentTenantId));
        b.Entity<Category>().HasQueryFilter(e => !e.IsDeleted && (e.IsSystem || e.TenantId == CurrentTenantId));

        // The rows named in SeedIds are the same on every device and in every space.
        b.Entity<Currency>().HasData(
            new Currency { Id = SeedIds.CurrencyArs, Code = "ARS", Name = "Peso Argentino", Symbol = "$", DecimalPlaces = 2, IsSystem = true, IsActive = true, UpdatedAt = SeedTime },
            new Currency { Id = SeedIds.CurrencyUsd, Code = "USD", Name = "Dolar Estadounidense", Symbol = "US$", DecimalPlaces = 2, IsSystem = true, IsActive = true, UpdatedAt = SeedTime });
        b.Entity<Institution>().HasData(
            new Institution { Id = SeedIds.InstitutionCash, Name = "Efectivo", Type = InstitutionType.Cash, IsSystem = true, IsActive = true, UpdatedAt = SeedTime });
        b.Entity<Category>().HasData(
            new Category { Id = SeedIds.CategoryTransferencia, Name = "Transferencia", Icon = "swap_horiz", Color = "#78909C", IsSystem = true, IsActive = true, UpdatedAt = SeedTime });
    }

    /// <summary>
    /// The key selector returns object so that the same helper accepts both Guid and nullable Guid
    /// properties. HasOne and WithMany get no navigation arguments, so the entities need no
    /// navigation properties.
    /// </summary>
    private static void Fk<TDependent, TPrincipal>(ModelBuilder b, Expression<Func<TDependent, object?>> key)
        where TDependent : class where TPrincipal : class
        => b.Entity<TDependent>().HasOne<TPrincipal>().WithMany().HasForeignKey(key).OnDelete(DeleteBehavior.Restrict);

    /// <summary>
    /// The tenant comparison reads the context property at query time, not when the model is built.
    /// When the tenant is null, the comparison is false for every row, so tenant-owned queries
    /// return nothing.
    /// </summary>
    private void Filter<T>(ModelBuilder b) where T : TenantEntity
        => b.Entity<T>().HasQueryFilter(e => !e.IsDeleted && e.TenantId == CurrentTenantId);

    /// <summary>
    /// Stamp must read entry states before the base save, because a successful save accepts the
    /// changes and the Added, Modified and Deleted states are gone afterwards. If the base save
    /// throws, neither ForgetDeleted nor Notify runs, so the trigger never hears of a failed write.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        var changed = Stamp();
        var result = base.SaveChanges(acceptAllChangesOnSuccess);
        ForgetDeleted();
        Notify(changed);
        return result;
    }

    /// <summary>
    /// Same steps as the synchronous override; a cancelled or failed save skips the notification in
    /// the same way.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        var changed = Stamp();
        var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        ForgetDeleted();
        Notify(changed);
        return result;
    }

    /// <summary>
    /// Writes the current space onto new rows that have none and UpdatedAt onto every added or
    /// modified row; returns the ids that changed. Under <see cref="SyncSuppressor"/> the rows keep
    /// the sender's values and nothing is returned.
    /// </summary>
    private List<Guid> Stamp()
    {
        var changed = new List<Guid>();
        if (SyncSuppressor.IsSuppressed)
            return changed;

        // One timestamp is taken per save, so all rows written together share the same UpdatedAt.
        var now = DateTime.UtcNow;
        foreach (var entry in ChangeTracker.Entries<TenantEntity>())
        {
            if (entry.State is EntityState.Added or EntityState.Modified)
            {
                // An owner that is already set is kept. If no tenant is established, a new row
                // keeps Guid.Empty.
                if (entry.Entity.TenantId == Guid.Empty && _tenant.TenantId is Guid tenantId)
                    entry.Entity.TenantId = tenantId;
                // A soft delete reaches here as Modified, so its tombstone also gets a fresh
                // UpdatedAt.
                entry.Entity.UpdatedAt = now;
                changed.Add(entry.Entity.Id);
            }
            else if (entry.State == EntityState.Deleted)
            {
                // A hard-deleted row is not stamped, since it will not be written, but its id is
                // still reported to the sync trigger.
                changed.Add(entry.Entity.Id);
            }
        }
        return changed;
    }

    /// <summary>
    /// Soft-deleted rows are out of every query, so once saved they are let go: services fill a
    /// parent's Items or Files with its live children, which would otherwise sever a tracked deleted one.
    /// </summary>
    private void ForgetDeleted()
    {
        // The list is copied because detaching changes the tracker's entries. Every tracked
        // soft-deleted row is detached, not just those saved in this call, and this also happens
        // under suppression.
        foreach (var entry in ChangeTracker.Entries<TenantEntity>().Where(e => e.Entity.IsDeleted).ToList())
            entry.State = EntityState.Detached;
    }

    private void Notify(List<Guid> changed)
    {
        // A suppressed save returns an empty list, and so does a save that touched no TenantEntity
        // rows. In both cases the trigger is not called.
        if (changed.Count > 0)
            _sync.NotifyChange(changed);
    }
}
