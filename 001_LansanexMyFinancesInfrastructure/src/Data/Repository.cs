/*
 * Generic EF Core data access for one entity type. Every query and change goes through the DbSet
 * of the AppDbContext passed in, so nothing is written until that context saves. Reads come in
 * tracked, untracked and filter-ignoring forms, and writes only change what the context tracks.
 */
namespace Lansanex.MyFinances.Infrastructure.Data;

using System.Linq.Expressions;
using Lansanex.MyFinances.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

/// <summary>EF Core repository over one set of the shared <see cref="AppDbContext"/>.</summary>
public class Repository<T> : IRepository<T> where T : class
{
    /// <summary>
    /// Shared with every other repository built on the same context; this class never saves or
    /// disposes it.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly DbSet<T> _set;

    public Repository(AppDbContext db)
    {
        _db = db;
        _set = db.Set<T>();
    }

    /// <summary>Tracked rows first (also ones added and not yet saved), then the filtered query.</summary>
    public async Task<T?> GetByIdAsync(Guid id) => await _set.FindAsync(id);

    public async Task<IEnumerable<T>> GetAllAsync() => await _set.ToListAsync();

    public async Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate)
        => await _set.Where(predicate).ToListAsync();

    /// <summary>
    /// Results are detached, so edits to them are not saved unless they are passed to Update.
    /// </summary>
    public async Task<IEnumerable<T>> FindAsNoTrackingAsync(Expression<Func<T, bool>> predicate)
        => await _set.AsNoTracking().Where(predicate).ToListAsync();

    /// <summary>
    /// Only starts tracking the entity as Added; the insert happens at the context's next save.
    /// </summary>
    public async Task AddAsync(T entity) => await _set.AddAsync(entity);

    public void Update(T entity) => _set.Update(entity);

    public void Remove(T entity) => _set.Remove(entity);

    public Task<int> CountAsync(Expression<Func<T, bool>> predicate) => _set.CountAsync(predicate);

    /// <summary>
    /// IgnoreQueryFilters drops every global query filter the context defines, for this query only.
    /// </summary>
    public async Task<IEnumerable<T>> FindIgnoringFiltersAsync(Expression<Func<T, bool>> predicate)
        => await _set.IgnoreQueryFilters().Where(predicate).ToListAsync();

    public Task<int> CountIgnoringFiltersAsync(Expression<Func<T, bool>> predicate)
        => _set.IgnoreQueryFilters().CountAsync(predicate);

    public Task<T?> FirstOrDefaultIgnoringFiltersAsync(Expression<Func<T, bool>> predicate)
        => _set.IgnoreQueryFilters().FirstOrDefaultAsync(predicate);
}
