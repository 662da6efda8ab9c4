using System.Runtime.CompilerServices;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Infrastructure.Data;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Services.Attachments;
using Lansanex.MyFinances.Tests.Api;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Networking;

namespace Lansanex.MyFinances.Tests.Client;

/// <summary>The client's tests share AppPreferences and AppSecureStorage (one per process), so they run one at a time.</summary>
[CollectionDefinition(nameof(Device))]
public sealed class DeviceCollection;

/// <summary>
/// One client device: the app's own services over an in-memory SQLite database, talking to the API
/// stand-in in process. The process is the device, so its sync cursors are cleared for each new one.
/// </summary>
public sealed class Device : IDisposable
{
    /// <summary>The app keeps its files under LocalApplicationData, which on Linux follows XDG_DATA_HOME.</summary>
    [ModuleInitializer]
    internal static void UseTempDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mf-client-").FullName);

    private readonly SqliteConnection _db = new("DataSource=:memory:");
    private readonly ServiceProvider _services;

    public Device(ApiHost api)
    {
        foreach (var key in new[] { "sync.lastSyncAt", "sync.lastPushAt", "sync.lastSkipped" }) AppPreferences.Remove(key);
        _db.Open();
        var s = new ServiceCollection();
        s.AddDbContext<AppDbContext>(o => o.UseSqlite(_db));
        s.AddScoped<IUnitOfWork, UnitOfWork>();
        s.AddSingleton<ISyncTrigger, NullSyncTrigger>();
        s.AddSingleton(new ApiClient(api.Client));
        s.AddSingleton(new AttachmentTransferClient(api.Client));
        s.AddSingleton<AuthService>();
        s.AddSingleton<IAuthService>(p => p.GetRequiredService<AuthService>());
        s.AddSingleton<ITenantContext>(p => p.GetRequiredService<AuthService>());
        s.AddSingleton<IConnectivity, Online>();
        s.AddSingleton<IImageProcessor, SkiaImageProcessor>();
        s.AddSingleton<AttachmentFileCache>();
        s.AddSingleton<AttachmentUploadQueue>();
        s.AddSingleton<SyncManager>();
        _services = s.BuildServiceProvider();
        using var scope = _services.CreateScope();
        scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
    }

    /// <summary>A device signed in to a new space of Ana's.</summary>
    public static async Task<Device> SignedIn(ApiHost api)
    {
        var device = new Device(api);
        await device.Auth.ApplyAuthResponseAsync(await api.NewSpace());
        return device;
    }

    public AuthService Auth => _services.GetRequiredService<AuthService>();
    public SyncManager Sync => _services.GetRequiredService<SyncManager>();
    public AttachmentUploadQueue Uploads => _services.GetRequiredService<AttachmentUploadQueue>();
    public AttachmentFileCache Files => _services.GetRequiredService<AttachmentFileCache>();
    public Guid TenantId => Auth.TenantId!.Value;

    /// <summary>Runs work on a fresh AppDbContext, as one scope of the app would.</summary>
    public async Task<T> Db<T>(Func<AppDbContext, Task<T>> work)
    {
        using var scope = _services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public Task<int> Save(params object[] rows) => Db(db => { db.AddRange(rows); return db.SaveChangesAsync(); });

    public void Dispose()
    {
        _services.Dispose();
        _db.Dispose();
    }

    private sealed class Online : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }
}
