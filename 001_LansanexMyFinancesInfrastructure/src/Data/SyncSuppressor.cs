namespace Lansanex.MyFinances.Infrastructure.Data;

/// <summary>
/// While a scope from <see cref="Suppress"/> is open on the current async flow, AppDbContext's saves
/// neither stamp UpdatedAt/TenantId nor notify the sync trigger: rows that come from the server keep
/// their timestamps and don't trigger another push.
/// </summary>
public static class SyncSuppressor
{
    private static readonly AsyncLocal<int> Depth = new();

    public static bool IsSuppressed => Depth.Value > 0;

    public static IDisposable Suppress()
    {
        Depth.Value++;
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Depth.Value--;
        }
    }
}
