/*
 * Covers the data layer under a test tenant. Tenant setup seeds currencies and nested categories.
 * Query filters hide other tenants' rows and soft-deleted rows while still listing a shared
 * institution, and the ignore-filter queries see every row. Saving stamps the tenant and update
 * time and reports changed ids unless `SyncSuppressor` is active. The disk attachment store keeps
 * files apart per tenant.
 */
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Infrastructure.Data;
using Lansanex.MyFinances.Infrastructure.Services;
using Lansanex.MyFinances.Infrastructure.Storage;

namespace Lansanex.MyFinances.Tests.Data;

public class AppDbContextTests
{
    [Fact]
    public async Task TenantInitializer_seeds_currencies_and_categories_with_children_in_one_save()
    {
        using var db = new TestDb();
        // The test database comes with a tenant id set, and seeding is done for that tenant.
        var tenantId = db.TenantId!.Value;

        await new TenantInitializerService(db.Context).InitializeAsync(tenantId);

        var currencies = (await db.UnitOfWork.Currencies.GetAllAsync()).ToList();
        // Currencies carry their own decimal places, here 8 for BTC, and the seeded tenant id. USD
        // keeps its fixed seed id and is marked as a system row.
        Assert.Contains(currencies, c => c.Code == "BTC" && c.DecimalPlaces == 8 && c.TenantId == tenantId);
        Assert.Contains(currencies, c => c.Id == SeedIds.CurrencyUsd && c.IsSystem);
        var categories = (await db.UnitOfWork.Categories.GetAllAsync()).ToList();
        var indumentaria = categories.Single(c => c.Name == "Indumentaria");
        // Indumentaria is seeded with exactly two child categories. Children carry no group of
        // their own.
        Assert.Equal(2, categories.Count(c => c.ParentCategoryId == indumentaria.Id));
        Assert.Contains(categories, c => c.Id == SeedIds.CategoryTransferencia);
        Assert.All(categories.Where(c => c.ParentCategoryId != null), c => Assert.Null(c.Group));
    }

    [Fact]
    public async Task Filters_hide_other_tenants_and_deleted_rows_but_show_system_rows()
    {
        using var db = new TestDb();
        var other = Guid.NewGuid();
        db.Context.Payees.AddRange(
            new Payee { DisplayName = "Mine" },
            new Payee { DisplayName = "Theirs", TenantId = other },
            new Payee { DisplayName = "Gone", IsDeleted = true });
        // Only the other tenant's institution is added. The "Efectivo" listed below is not added
        // by this test yet passes the filters.
        db.Context.Institutions.Add(new Institution { Name = "Theirs", TenantId = other });
        await db.Context.SaveChangesAsync();
        // Drops tracked entities so the reads below start from an empty change tracker.
        db.UnitOfWork.ClearChangeTracker();

        Assert.Equal(["Mine"], (await db.UnitOfWork.Payees.GetAllAsync()).Select(p => p.DisplayName));
        Assert.Equal(["Efectivo"], (await db.UnitOfWork.Institutions.GetAllAsync()).Select(i => i.Name));
        // Ignoring the filters, all three payees are counted, including the other tenant's and the
        // deleted one.
        Assert.Equal(3, await db.UnitOfWork.Payees.CountIgnoringFiltersAsync(p => true));
        Assert.Single(await db.UnitOfWork.Payees.FindIgnoringFiltersAsync(p => p.TenantId == other));
    }

    [Fact]
    public async Task Save_stamps_tenant_and_time_and_notifies_except_under_the_suppressor()
    {
        using var db = new TestDb();
        var before = DateTime.UtcNow;
        var payee = new Payee { DisplayName = "Kiosco" };
        await db.UnitOfWork.Payees.AddAsync(payee);
        await db.UnitOfWork.SaveChangesAsync();

        // The save filled in the context's tenant and a current UTC time, and reported the new
        // payee's id.
        Assert.Equal(db.TenantId, payee.TenantId);
        Assert.True(payee.UpdatedAt >= before);
        Assert.Equal([payee.Id], db.Notified);

        var serverTime = new DateTime(2020, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        var fromServer = new Payee { DisplayName = "Remoto", UpdatedAt = serverTime };
        // While the suppressor scope is open, the save keeps the given `UpdatedAt`, leaves
        // `TenantId` empty and reports nothing. The assertions after the block check all three.
        using (SyncSuppressor.Suppress())
        {
            await db.UnitOfWork.Payees.AddAsync(fromServer);
            await db.UnitOfWork.SaveChangesAsync();
        }

        Assert.Equal(serverTime, fromServer.UpdatedAt);
        Assert.Equal(Guid.Empty, fromServer.TenantId);
        Assert.Equal([payee.Id], db.Notified);
    }

    /// <summary>
    /// The store's root is a fresh temporary directory, removed at the end.
    /// </summary>
    [Fact]
    public async Task DiskAttachmentStore_keeps_each_tenants_files_apart()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var store = new DiskAttachmentStore(root);
        Guid tenantA = Guid.NewGuid(), tenantB = Guid.NewGuid(), fileId = Guid.NewGuid();

        await store.SaveAsync(tenantA, fileId, [1, 2, 3], default);
        // Saving the same id again replaces the content, so reading gives 4, 5 rather than the
        // first three bytes.
        await store.SaveAsync(tenantA, fileId, [4, 5], default);

        using (var read = store.OpenRead(tenantA, fileId)!)
        using (var copy = new MemoryStream())
        {
            await read.CopyToAsync(copy);
            Assert.Equal(new byte[] { 4, 5 }, copy.ToArray());
        }
        // The same file id under another tenant is absent, and `OpenRead` returns null for it
        // rather than throwing.
        Assert.False(store.Exists(tenantB, fileId));
        Assert.Null(store.OpenRead(tenantB, fileId));

        store.Delete(tenantA, fileId);
        Assert.False(store.Exists(tenantA, fileId));
        Directory.Delete(root, true);
    }
}
