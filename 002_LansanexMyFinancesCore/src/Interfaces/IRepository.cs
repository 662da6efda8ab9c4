using System.Linq.Expressions;

namespace Lansanex.MyFinances.Core.Interfaces;

public interface IRepository<T> where T : class
{
    /// <summary>
    /// Every lookup except the IgnoringFilters ones goes through the per-tenant and soft-delete
    /// query filters.
    /// </summary>
    Task<T?> GetByIdAsync(Guid id);
    Task<IEnumerable<T>> GetAllAsync();
    Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// Like <see cref="FindAsync"/>, but returns detached entities that are
    /// never registered with the change tracker — meant for temporary,
    /// read-only synthetic rows (e.g. <c>LoanReportQueries.GetSchedulePreviewAsync</c>’s
    /// amortization schedule preview) that must never be accidentally persisted
    /// or even looked up by the tracker.
    /// </summary>
    Task<IEnumerable<T>> FindAsNoTrackingAsync(Expression<Func<T, bool>> predicate);

    Task AddAsync(T entity);
    /// <summary>
    /// Update and Remove only mark changes, and nothing is written until
    /// IUnitOfWork.SaveChangesAsync runs.
    /// </summary>
    void Update(T entity);
    void Remove(T entity);
    Task<int> CountAsync(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// Same as <see cref="FindAsync"/>, but skips the per-tenant global query
    /// filter on <c>Tenant</c>-owned rows, including the soft-delete filter.
    /// For the two flows that genuinely span tenants — signup seeding a fresh
    /// tenant, and social login creating the first tenant for a new user —
    /// plus soft-deleting/restoring a tenant itself, where the tenant
    /// being operated on is differently-scoped than the caller.
    /// <para>
    /// Always pair this with <see cref="Lansanex.MyFinances.Core.Interfaces.IUnitOfWork.ClearChangeTracker"/> in a
    /// <c>finally</c> once done — entities loaded this way carry no filter,
    /// so leaving them tracked lets <c>SaveChangesAsync</c>'s owner stamping
    /// write the wrong tenant's id onto them.
    /// </para>
    /// </summary>
    Task<IEnumerable<T>> FindIgnoringFiltersAsync(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// Like the other IgnoringFilters calls, this bypasses tenant and soft-delete filters, so it is
    /// only for cross-tenant flows.
    /// </summary>
    Task<int> CountIgnoringFiltersAsync(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// Same as <see cref="CountIgnoringFiltersAsync"/>, but returns the first
    /// row matching <paramref name="predicate"/> rather than just the count. For
    /// flows resolving their own membership before any tenant is established —
    /// e.g. distinguishing a row that doesn't exist at all from one that exists
    /// but lives in another space.
    /// </summary>
    Task<T?> FirstOrDefaultIgnoringFiltersAsync(Expression<Func<T, bool>> predicate);
}
