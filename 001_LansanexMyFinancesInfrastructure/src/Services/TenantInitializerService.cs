/*
 * Seeds a newly created tenant with six currencies and a two-level category tree, all stamped with
 * the tenant id. Every entity is only queued in the shared AppDbContext change tracker, and
 * InitializeAsync writes them all in one SaveChangesAsync call at the end. Child categories point
 * at parents through Ids that NewCat generates with Guid.NewGuid, so a parent's Id is known before
 * anything is saved.
 */
namespace Lansanex.MyFinances.Infrastructure.Services;

using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Infrastructure.Data;

/// <summary>
/// Implementacion de <see cref="ITenantInitializer"/>. Inicializa los datos
/// por defecto de un tenant recien creado y los persiste con SaveChangesAsync al final.
/// </summary>
public class TenantInitializerService : ITenantInitializer
{
    /// <summary>
    /// The context is shared by both seed methods, and entities they add wait in its change tracker
    /// until the save in InitializeAsync.
    /// </summary>
    private readonly AppDbContext _db;

    public TenantInitializerService(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// There is no check for existing rows, so calling this twice for the same tenant queues a
    /// second full set of currencies and categories.
    /// </summary>
    public async Task InitializeAsync(Guid tenantId, CancellationToken ct = default)
    {
        await SeedCurrenciesAsync(tenantId, ct);
        await SeedCategoriesAsync(tenantId, ct);
        // This is the only database write; none of the earlier Add or AddRange calls persist
        // anything themselves.
        await _db.SaveChangesAsync(ct);
    }

    // ── Monedas por defecto ──────────────────────────────────────────────────────

    private async Task SeedCurrenciesAsync(Guid tenantId, CancellationToken ct)
    {
        var currencies = new[]
        {
            new Currency { Id = Guid.NewGuid(), TenantId = tenantId, IsSystem = false,
                Code = "USDT", Name = "Tether", Symbol = "USDT", IsCrypto = true,  DecimalPlaces = 2 },
            new Currency { Id = Guid.NewGuid(), TenantId = tenantId, IsSystem = false,
                Code = "USDC", Name = "USD Coin", Symbol = "USDC", IsCrypto = true,  DecimalPlaces = 2 },
            new Currency { Id = Guid.NewGuid(), TenantId = tenantId, IsSystem = false,
                Code = "BTC",  Name = "Bitcoin",  Symbol = "BTC",  IsCrypto = true,  DecimalPlaces = 8 },
            new Currency { Id = Guid.NewGuid(), TenantId = tenantId, IsSystem = false,
                Code = "ETH",  Name = "Ethereum", Symbol = "ETH",  IsCrypto = true,  DecimalPlaces = 8 },
            new Currency { Id = Guid.NewGuid(), TenantId = tenantId, IsSystem = false,
                Code = "EUR",  Name = "Euro",     Symbol = "EUR",  IsCrypto = false, DecimalPlaces = 2 },
            new Currency { Id = Guid.NewGuid(), TenantId = tenantId, IsSystem = false,
                Code = "BRL",  Name = "Real Brasileno", Symbol = "R$", IsCrypto = false, DecimalPlaces = 2 },
        };

        // AddRangeAsync marks the six currencies as Added in the tracker; they are inserted only
        // by the later save.
        await _db.Currencies.AddRangeAsync(currencies, ct);
    }

    // ── Categorias por defecto ───────────────────────────────────────────────────

    private async Task SeedCategoriesAsync(Guid tenantId, CancellationToken ct)
    {
        // ── Paso 1: categorias padre ──────────────────────────────────────────
        var automovil = NewCat(tenantId, "Automovil", "#FF7043", "directions_car",
            CategoryGroup.Expense);
        // This parent, like automovil, is kept in a variable because its Id becomes the parentId
        // of subcategories in step 2. The Id is set when the object is built, so it exists before
        // saving.
        var indumentaria = NewCat(tenantId, "Indumentaria", "#AB47BC", "checkroom",
            CategoryGroup.Expense);

        // Ten expense parents, all with CategoryGroup.Expense and no parent id; automovil and
        // indumentaria sit in the list so they are added along with the rest.
        var parents = new[]
        {
            NewCat(tenantId, "Alquiler",         "#FF7043", "home",           CategoryGroup.Expense),
            automovil,
            NewCat(tenantId, "Entretenimiento",  "#AB47BC", "movie",          CategoryGroup.Expense),
            indumentaria,
            NewCat(tenantId, "Otros gastos",     "#EF9A9A", "remove_circle",  CategoryGroup.Expense),
            NewCat(tenantId, "Restaurantes",     "#EF5350", "restaurant",     CategoryGroup.Expense),
            NewCat(tenantId, "Salud",            "#EC407A", "local_hospital", CategoryGroup.Expense),
            NewCat(tenantId, "Servicios",        "#FFA726", "bolt",           CategoryGroup.Expense),
            NewCat(tenantId, "Supermercado",     "#F44336", "shopping_cart",  CategoryGroup.Expense),
            NewCat(tenantId, "Transporte",       "#FF7043", "directions_car", CategoryGroup.Expense),
        };

        // Parents are added before the subcategories below, though all of them reach the database
        // in the same save.
        await _db.Categories.AddRangeAsync(parents, ct);

        // ── Paso 2: subcategorias del seed ────────────────────────────────────
        await _db.Categories.AddAsync(NewCat(tenantId, "Combustible", "#FFA726", "local_gas_station",
            parentId: automovil.Id), ct);

        // Subcategories pass only parentId, so their Group keeps NewCat's default of null.
        await _db.Categories.AddRangeAsync(new[]
        {
            NewCat(tenantId, "Laboral",  "#CE93D8", "work",   parentId: indumentaria.Id),
            NewCat(tenantId, "Personal", "#CE93D8", "person", parentId: indumentaria.Id),
        }, ct);

        // ── Grupos de ingreso adicionales (padres separados) ──────────────────
        await _db.Categories.AddRangeAsync(new[]
        {
            NewCat(tenantId, "Facturacion",   "#66BB6A", "receipt_long", CategoryGroup.Income),
            NewCat(tenantId, "Intereses",     "#26A69A", "trending_up",  CategoryGroup.Income),
            NewCat(tenantId, "Otros ingresos","#66BB6A", "add_circle",   CategoryGroup.Income),
            NewCat(tenantId, "Sueldo",        "#4CAF50", "payments",     CategoryGroup.Income),
        }, ct);
    }

    /// <summary>
    /// NewCat sets the fields shared by every seeded category: a fresh Id, the tenant id, IsSystem
    /// false, IsActive true and IsDeleted false. Group and parentId are optional and default to
    /// null.
    /// </summary>
    private static Category NewCat(Guid tenantId, string name, string color, string icon,
        CategoryGroup? group = null, Guid? parentId = null) => new()
    {
        Id             = Guid.NewGuid(),
        TenantId       = tenantId,
        IsSystem       = false,
        Name           = name,
        Color          = color,
        Icon           = icon,
        Group          = group,
        ParentCategoryId = parentId,
        IsActive       = true,
        IsDeleted      = false,
    };
}
