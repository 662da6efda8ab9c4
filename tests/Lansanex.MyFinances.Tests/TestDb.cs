using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Infrastructure.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Lansanex.MyFinances.Tests;

/// <summary>An in-memory SQLite AppDbContext for one space, with a recording sync trigger.</summary>
public sealed class TestDb : IDisposable, ITenantContext, ISyncTrigger
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public TestDb(Guid? tenantId = null)
    {
        TenantId = tenantId ?? Guid.NewGuid();
        _connection.Open();
        Context.Database.EnsureCreated();
    }

    public Guid? TenantId { get; set; }
    public List<Guid> Notified { get; } = [];
    public AppDbContext Context => _context ??= NewContext();
    public UnitOfWork UnitOfWork => _unitOfWork ??= new UnitOfWork(Context);

    private AppDbContext? _context;
    private UnitOfWork? _unitOfWork;

    /// <summary>A second context on the same database, as another scope of the program would have.</summary>
    public AppDbContext NewContext() =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(_connection).Options, this, this);

    public void NotifyChange(IReadOnlyCollection<Guid> changedIds) => Notified.AddRange(changedIds);

    public void Dispose()
    {
        _context?.Dispose();
        _connection.Dispose();
    }
}
