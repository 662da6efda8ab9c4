using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Infrastructure.Data;
using Lansanex.MyFinances.Maui.Services.Attachments;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Networking;
using Metadata = Microsoft.EntityFrameworkCore.Metadata;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Orquesta la sincronizacion con el servidor: toma los cambios locales pendientes (los que se
/// guardaron despues del ultimo sync), se los envia a POST /api/sync y aplica el conjunto de cambios
/// del servidor a la base local. Los dos lados guardan con los mismos ids toda la vida, asi que la
/// mezcla es directa, fila por fila, sin tener que traducir ids.
///
/// La resolucion de conflictos es "gana el que escribio ultimo" (LWW), pero si un cambio
/// local no llega a subir en un ciclo (sin internet o un error de red), el cursor de push queda
/// atras de ese cambio, entonces en el proximo ciclo viaja de nuevo y el servidor lo aplica. Asi
/// queda descartado perder un guardado local.
/// </summary>
public sealed partial class SyncManager : ISyncManager, IDisposable
{
    private const string LastSyncAtKey = "sync.lastSyncAt";
    private const string LastPushAtKey = "sync.lastPushAt";
    private const string LastErrorKey = "sync.lastError";
    private const string LastSkippedKey = "sync.lastSkipped";
    private const string DeviceIdKey = "sync.deviceId";

    private static readonly TimeSpan PushCursorMargin = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PeriodicSyncInterval = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan ForegroundSyncThrottle = TimeSpan.FromSeconds(30);

    private CancellationTokenSource? _periodicCts;

    /// <summary>Reflejo de ExistsInDbAsync: la entidad principal de un FK se conoce recien en tiempo de
    /// ejecucion, asi que el tipo concreto se resuelve a traves de este metodo generico.</summary>
    private static readonly MethodInfo ExistsInDbMethod = typeof(SyncManager)
        .GetMethod("ExistsInDbAsync", BindingFlags.Static | BindingFlags.NonPublic)!;

    private readonly IConnectivity _connectivity;
    private readonly IAuthService _auth;
    private readonly ApiClient _api;
    private readonly IServiceScopeFactory _scopes;
    private readonly AttachmentUploadQueue _attachmentUploads;
    private readonly AttachmentFileCache _attachmentFiles;

    private SyncState _state;
    private DateTime? _lastSyncAt;
    private DateTime? _lastPushAt;
    private volatile bool _syncInFlight;
    private readonly ConcurrentDictionary<Guid, byte> _changedWhileSyncing = new();

    /// <summary>Ultimo tenant conocido. Si cambia en un login sin cerrar la app, se borra la data local
    /// antes de sincronizar para no mezclar datos de otro tenant.</summary>
    private Guid? _lastKnownTenantId;

    // Conflictos del ultimo sync, ya resueltos contra la DB local.
    private IReadOnlyList<ResolvedSyncConflict> _lastConflicts = Array.Empty<ResolvedSyncConflict>();

    // Debouncing: cancela el sync anterior si llega uno nuevo antes de que arranque.
    private CancellationTokenSource? _debounceCts;

    // Si una sync fue descartada por el lock pero hay cambios locales pendientes, se reejecuta automaticamente al liberarse el lock
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private volatile bool _retryOnLockRelease;

    // Formato del timestamp prefijado al registrar un error. Se renderiza a hora local, pero el prefijo en si es un timestamp, no texto traducible.
    private const string ErrorTimestampFormat = "dd/MM/yyyy HH:mm";

    // Instante del ultimo intento de sincronizacion completo: throttle para el disparo por foreground.
    private DateTime _lastAttemptAt = DateTime.MinValue;

    /// <summary>Ultimo mensaje de error registrado, con su fecha y hora. null si no hay ninguno guardado.</summary>
    public string? LastError
    {
        get
        {
            var raw = AppPreferences.Get(LastErrorKey, string.Empty);
            return string.IsNullOrEmpty(raw) ? null : raw;
        }
    }

    /// <summary>Entidades que se omitieron en el ultimo sync. null si no hubo.</summary>
    public string? LastSkipped
    {
        get
        {
            var raw = AppPreferences.Get(LastSkippedKey, string.Empty);
            return string.IsNullOrEmpty(raw) ? null : raw;
        }
    }

    /// <summary>Fecha y hora del ultimo error, o null si no hay un error guardado (o no se pudo leer).</summary>
    public DateTime? LastErrorAt
    {
        get
        {
            var raw = LastError;
            // El registro de error arranca con la fecha y hora (ver ErrorTimestampFormat), en hora local.
            if (raw is null || raw.Length < ErrorTimestampFormat.Length) return null;
            // Only the fixed-length prefix is parsed. "dd/MM/yyyy HH:mm" is 16 characters, so
            // "05/03/2025 14:07 HTTP 500" yields 05/03/2025 14:07 local time, which is then
            // converted to UTC.
            return DateTime.TryParseExact(raw[..ErrorTimestampFormat.Length], ErrorTimestampFormat,
                       CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt)
                   ? dt.ToUniversalTime()
                   : null;
        }
    }

    private static void RecordError(string message)
    {
        AppPreferences.Set(LastErrorKey,
            DateTime.Now.ToString(ErrorTimestampFormat, CultureInfo.InvariantCulture) + " " + message);
    }

    /// <summary>Tipo y mensaje de la excepcion y de todas sus internas, encadenados.</summary>
    private static string Describe(Exception ex)
    {
        var parts = new List<string>();
        for (var current = ex; current is not null; current = current.InnerException)
            parts.Add(current.GetType().Name + ": " + current.Message);
        return string.Join(" -> ", parts);
    }

    public SyncState State => _state;
    public DateTime? LastSyncAt => _lastSyncAt;
    public Guid DeviceId { get; }

    /// <summary>Conflictos del ultimo sync, con el nombre de cada registro ya resuelto contra la DB local.</summary>
    public IReadOnlyList<ResolvedSyncConflict> LastConflicts => _lastConflicts;

    public event EventHandler<SyncState>? StateChanged;
    public event EventHandler<IReadOnlyList<ResolvedSyncConflict>>? ConflictsReceived;

    public SyncManager(
        IConnectivity connectivity,
        IAuthService auth,
        ApiClient api,
        IServiceScopeFactory scopes,
        AttachmentUploadQueue attachmentUploads,
        AttachmentFileCache attachmentFiles)
    {
        _connectivity = connectivity;
        _auth = auth;
        _api = api;
        _scopes = scopes;
        _attachmentUploads = attachmentUploads;
        _attachmentFiles = attachmentFiles;

        DeviceId = LoadOrCreateDeviceId();
        _lastSyncAt = LoadDate(LastSyncAtKey);
        _lastPushAt = LoadDate(LastPushAtKey);

        // Arrancar contra el tenant del token, no contra null: si ya habia un login, la deteccion de
        // cambio de tenant compara contra algo real desde la primera notificacion.
        _lastKnownTenantId = _auth.TenantId;

        // A logged-in device with no stored pull cursor starts as NeverSynced, and the first cycle
        // then pulls everything.
        _state = !_auth.IsAuthenticated ? SyncState.NeverSynced
            : _lastSyncAt is null       ? SyncState.NeverSynced
            : SyncState.Synced;

        _connectivity.ConnectivityChanged += OnConnectivityChanged;
        _auth.AuthStateChanged += OnAuthStateChanged;
    }

    /// <summary>
    /// Corre un ciclo de sync. Si ya hay uno en curso, lo descarta sin esperar: el ciclo que esta
    /// corriendo va a ver los cambios que acaban de pasar. Nunca tira excepcion, la falla queda
    /// reflejada en State (NetworkError o AuthError).
    /// </summary>
    public async Task TriggerSyncAsync(CancellationToken ct = default)
    {
        if (!await _syncLock.WaitAsync(0, ct))
        {
            // The lock is taken without waiting, so this request is dropped. The flag makes the
            // running cycle schedule another one when it releases the lock, so the request is not
            // lost.
            _retryOnLockRelease = true; // pedido de sync que se pierde: pidelo de nuevo al liberarse el lock
            return;
        }
        // This is set only after the lock is taken, so requests dropped by the lock do not count
        // as attempts for the foreground throttle.
        _lastAttemptAt = DateTime.UtcNow;
        try
        {
            if (!_auth.IsAuthenticated)
            {
                SetState(SyncState.AuthError);
                return;
            }

            if (_connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                SetState(SyncState.Offline);
                return;
            }

            SetState(SyncState.Syncing);

            var accessToken = await _auth.GetValidAccessTokenAsync(ct);
            if (accessToken is null)
            {
                SetState(SyncState.AuthError);
                return;
            }

            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // The set is cleared before the flag goes up. Any id recorded from here on belongs to
            // this cycle and is kept local over the server's version.
            _changedWhileSyncing.Clear();
            _syncInFlight = true;
            // Este margen evita que un guardado local nuevo quede atras del cursor del proximo push.
            var pushStartedAt = DateTime.UtcNow - PushCursorMargin;

            // Solo se envia lo que cambio desde el ultimo push OK. Con _lastSyncAt null (nunca sincronizo) se
            // usa DateTime.MinValue para mandar todo.
            var pushSince = _lastSyncAt is not null ? _lastPushAt ?? _lastSyncAt.Value : DateTime.MinValue;
            // With no tenant, Guid.Empty is used, so only rows stamped with Guid.Empty are
            // collected and sent.
            var tenantId = _auth.TenantId ?? Guid.Empty;
            var changes = await CollectLocalChangesAsync(db, pushSince, tenantId, ct);
            var request = new SyncRequest(
                tenantId,
                DeviceId,
                _lastSyncAt,
                changes,
                DateTime.UtcNow
            );

            HttpResponseMessage response;
            try
            {
                response = await _api.PostAuthenticatedAsync("api/sync", request, accessToken, ct);
            }
            catch (HttpRequestException ex)
            {
                RecordError(Describe(ex));
                SetState(SyncState.NetworkError);
                return;
            }

            // El token puede vencer entre que se lo lee y que llega el request: refrescar y reintentar una vez.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                if (!await _auth.RefreshTokenAsync(ct))
                {
                    SetState(SyncState.AuthError);
                    return;
                }
                var freshToken = await _auth.GetValidAccessTokenAsync(ct);
                if (freshToken is null)
                {
                    SetState(SyncState.AuthError);
                    return;
                }
                try
                {
                    response = await _api.PostAuthenticatedAsync("api/sync", request, freshToken, ct);
                }
                catch (HttpRequestException)
                {
                    SetState(SyncState.NetworkError);
                    return;
                }
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    SetState(SyncState.AuthError);
                    return;
                }
            }

            // Non-auth HTTP failures leave both cursors untouched, so the same local changes are
            // sent again next cycle.
            if (!response.IsSuccessStatusCode)
            {
                RecordError($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                SetState(SyncState.NetworkError);
                return;
            }

            var body = await response.Content.ReadFromJsonAsync<SyncResponse>(ct);
            if (body is null)
            {
                SetState(SyncState.NetworkError);
                return;
            }

            // Los registros con conflicto bloqueante se aplican con la version del servidor.
            var forcedIds = body.Conflicts.Where(c =>
                c.Reason == "fk_children_block_delete"
                || c.Reason == "invalid_transition"
                || c.Reason == "paid_status_protected").Select(c => c.Id).ToHashSet();

            // Las entidades guardadas localmente mientras corria el sync (_changedWhileSyncing) se conservan:
            // gana el dispositivo y viajan en el proximo ciclo.
            var keepLocal = _changedWhileSyncing.Keys.ToHashSet();
            // Both sets are passed down as exceptions to last-writer-wins. Forced ids take the
            // server version, and keepLocal ids keep the device version.
            var skipped = await ApplyServerChangesAsync(db, body.Changes, tenantId, forcedIds, keepLocal, ct);
            if (skipped.Count > 0)
                AppPreferences.Set(LastSkippedKey, $"{DateTime.Now:dd/MM/yyyy HH:mm} {string.Join("; ", skipped)}");
            else
                AppPreferences.Remove(LastSkippedKey);

            // The pull cursor is the server's clock, but the push cursor is the device's clock
            // minus the margin. They are stored apart because the two clocks need not agree.
            _lastSyncAt = body.ServerTime;
            AppPreferences.Set(LastSyncAtKey, _lastSyncAt.Value.ToString("O"));
            // The push cursor moves only after the server accepted the request and its changes
            // were saved locally. Any earlier return keeps the old cursor, so nothing local is
            // skipped.
            _lastPushAt = pushStartedAt;
            AppPreferences.Set(LastPushAtKey, pushStartedAt.ToString("O"));

            // Ids saved during the cycle were protected from the server's data but may not have
            // been in this request. Another cycle is requested so they get sent.
            if (!_changedWhileSyncing.IsEmpty)
                _retryOnLockRelease = true;

            if (body.Conflicts.Count > 0)
            {
                _lastConflicts = await ResolveConflictsAsync(db, body.Conflicts, ct);
                ConflictsReceived?.Invoke(this, _lastConflicts);
                SetState(SyncState.HasConflicts);
            }
            else
            {
                _lastConflicts = Array.Empty<ResolvedSyncConflict>();
                SetState(SyncState.Synced);
            }

            // Comprobantes: se procesan en segundo plano, sin esperar; un error queda en LastError.
            _ = ProcessAttachmentsAsync();
        }
        catch (OperationCanceledException ex)
        {
            // El timeout del HttpClient de ApiClient tambien lanza OperationCanceledException (con otro token):
            // eso es un corte de red y se registra. Solo se calla la cancelacion pedida con ct.
            if (!(ct.IsCancellationRequested && ex.CancellationToken == ct))
            {
                RecordError(Describe(ex));
                SetState(SyncState.NetworkError);
            }
        }
        catch (Exception ex)
        {
            RecordError(Describe(ex));
            SetState(SyncState.NetworkError);
        }
        finally
        {
            _syncInFlight = false;
            // The lock is released before the retry is scheduled. Otherwise the scheduled trigger
            // could find the lock held and be dropped.
            _syncLock.Release();

            // Si llego un pedido mientras corria, o hubo cambios durante el sync, se programa otro ciclo.
            if (_retryOnLockRelease)
            {
                _retryOnLockRelease = false;
                // The retry is skipped offline or logged out. The connectivity and auth handlers
                // trigger a cycle when either comes back.
                if (_connectivity.NetworkAccess == NetworkAccess.Internet && _auth.IsAuthenticated)
                    ScheduleSync();
            }
        }
    }

    /// <summary>Corre la cola de subida de comprobantes y limpia los archivos locales; un error queda registrado.</summary>
    private async Task ProcessAttachmentsAsync()
    {
        try
        {
            await _attachmentUploads.RunAsync();
            await _attachmentFiles.CleanupAsync();
        }
        catch (Exception ex)
        {
            RecordError("Comprobantes: " + Describe(ex));
        }
    }

    /// <summary>Programa un sync con debounce: cancela el pedido anterior y dispara a los 3 segundos.</summary>
    public void ScheduleSync()
    {
        // Cancelling the previous source stops its pending delay. Only the latest request in any
        // 3-second burst reaches TriggerSyncAsync.
        _debounceCts?.Cancel();
        _debounceCts = new CancellationTokenSource();
        var ct = _debounceCts.Token;

        // Si estaba Synced, pasa a Pending mientras espera.
        if (_state == SyncState.Synced)
        {
            SetState(SyncState.Pending);
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                // The same token is passed to the trigger, so a newer schedule can also cancel a
                // cycle that is already running.
                await TriggerSyncAsync(ct);
            }
            catch (OperationCanceledException) { /* lo reemplazo un pedido mas nuevo */ }
        }, ct);
    }

    /// <summary>
    /// Borra toda la data local y la reemplaza con la del servidor. Pensado para cuando se cambia de
    /// tenant (login cruzado) sin cerrar la app: como ids y datos se mezclan directo con LWW, quedarse
    /// con la copia local de un tenant anterior mezclaria datos de un workspace ajeno al nuevo.
    /// Borra fisico todo (incluyendo tombstones que pertenecian al tenant anterior) en orden hoja ->
    /// raiz y resetea el cursor de tiempo.
    /// </summary>
    public async Task ResetLocalDataAsync(CancellationToken ct = default)
    {
        // Con el lock tomado ningun ciclo corre a la vez: uno en curso termina antes de borrar, y uno
        // nuevo se descarta; el sync del final ya trae todo, sin cursores.
        await _syncLock.WaitAsync(ct);
        try
        {
            using (var scope = _scopes.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                // Orden hoja -> raiz para no violar los FKs Restrict (AppDbContext usa Restrict en todas las relaciones).
                await db.TransactionLines.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.Transactions.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.PaycheckAllocations.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.PaycheckItems.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.PaycheckReceipts.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.AttachmentFiles.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.Attachments.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.PurchaseItems.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.Purchases.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.InstallmentPlans.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.BillingCycles.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.PayeeAliases.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.Payees.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.AccountPermissions.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.AccountIdentifiers.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.AccountCurrencies.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                await db.FixedTermDeposits.IgnoreQueryFilters().ExecuteDeleteAsync(ct);

                // Las raices se referencian entre si: se desactivan los FKs de SQLite mientras se borran.
                await db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys = OFF", ct);
                try
                {
                    await db.Accounts.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                    await db.ExchangeRates.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
                    // System currencies, institutions and categories are kept because they are not
                    // part of any tenant's data.
                    await db.Currencies.IgnoreQueryFilters().Where(c => !c.IsSystem).ExecuteDeleteAsync(ct);
                    await db.Institutions.IgnoreQueryFilters().Where(i => !i.IsSystem).ExecuteDeleteAsync(ct);
                    await db.Categories.IgnoreQueryFilters().Where(c => !c.IsSystem).ExecuteDeleteAsync(ct);
                }
                finally
                {
                    await db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys = ON", ct);
                }
            }

            // The cursors are cleared only after the deletes. If a delete throws, the old cursors stay
            // and no full pull starts over partial data.
            AppPreferences.Remove(LastSyncAtKey);
            AppPreferences.Remove(LastPushAtKey);
            _lastSyncAt = null;
            _lastPushAt = null;
            SetState(SyncState.NeverSynced);
        }
        finally { _syncLock.Release(); }

        // Con _lastSyncAt en null el proximo sync trae todo desde el servidor.
        await TriggerSyncAsync(ct);
    }

    // ---- ciclo de vida de la app ------------------------------------------------------------

    /// <summary>Al pasar a foreground arranca el sync periodico y, si el ultimo intento fue hace mas de
    /// <see cref="ForegroundSyncThrottle"/>, dispara uno. Idempotente.</summary>
    public void OnAppForeground()
    {
        StartPeriodicSync();

        // The throttle skips a foreground trigger within 30 seconds of the last attempt. For
        // example, an attempt at 10:00:00 blocks foreground triggers until 10:00:30.
        if (DateTime.UtcNow - _lastAttemptAt >= ForegroundSyncThrottle)
            TriggerIfReady();
    }

    /// <summary>Al pasar a background detiene el sync periodico.</summary>
    public void OnAppBackground()
    {
        _periodicCts?.Cancel();
        _periodicCts?.Dispose();
        _periodicCts = null;
    }

    private void StartPeriodicSync()
    {
        // The timer runs only once while in the foreground. A repeated foreground event does not
        // start a second timer.
        if (_periodicCts is not null) return;

        var cts = new CancellationTokenSource();
        _periodicCts = cts;
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(PeriodicSyncInterval);
            try
            {
                // Each tick goes through TriggerIfReady, and an overlapping cycle is dropped by
                // the lock, so ticks never stack up.
                while (await timer.WaitForNextTickAsync(cts.Token))
                    TriggerIfReady();
            }
            catch (OperationCanceledException)
            {
                // OnAppBackground cancelo el timer: termina el ciclo periodico.
            }
        });
    }

    /// <summary>Dispara un sync si hay sesion e internet.</summary>
    private void TriggerIfReady()
    {
        if (_auth.IsAuthenticated && _connectivity.NetworkAccess == NetworkAccess.Internet)
            _ = TriggerSyncAsync();
    }

    public void Dispose()
    {
        OnAppBackground();
        _connectivity.ConnectivityChanged -= OnConnectivityChanged;
        _auth.AuthStateChanged -= OnAuthStateChanged;
        // Pending debounced syncs are cancelled so none runs after the lock has been disposed.
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        _syncLock.Dispose();
    }

    // ---- privados ---------------------------------------------------------------------------

    /// <summary>Nombre legible de un registro en conflicto, resuelto contra la DB local. Ignora los filtros de
    /// tenant y borrado porque el registro puede estar eliminado. Si no se encuentra, el tipo no se conoce o
    /// la consulta falla, devuelve el Id.</summary>
    private static async Task<string> ResolveEntityNameAsync(AppDbContext db, string entityType, Guid id, CancellationToken ct)
    {
        try
        {
            return entityType switch
            {
                "Account" => (await db.Accounts.IgnoreQueryFilters().FirstOrDefaultAsync(a => a.Id == id, ct))?.Name ?? id.ToString(),
                "Institution" => (await db.Institutions.IgnoreQueryFilters().FirstOrDefaultAsync(i => i.Id == id, ct))?.Name ?? id.ToString(),
                "Payee" => (await db.Payees.IgnoreQueryFilters().FirstOrDefaultAsync(p => p.Id == id, ct))?.DisplayName ?? id.ToString(),
                "Category" => (await db.Categories.IgnoreQueryFilters().FirstOrDefaultAsync(c => c.Id == id, ct))?.Name ?? id.ToString(),
                "Currency" => (await db.Currencies.IgnoreQueryFilters().FirstOrDefaultAsync(c => c.Id == id, ct))?.Code ?? id.ToString(),
                _ => id.ToString(),
            };
        }
        catch
        {
            return id.ToString(); // El nombre es solo para mostrar: ante un error se usa el Id.
        }
    }

    /// <summary>Resuelve el nombre de cada conflicto contra la DB local para mostrarlo.</summary>
    private async Task<IReadOnlyList<ResolvedSyncConflict>> ResolveConflictsAsync(AppDbContext db, List<SyncConflict> conflicts, CancellationToken ct)
    {
        var resolved = new List<ResolvedSyncConflict>(conflicts.Count);
        foreach (var c in conflicts)
        {
            var name = await ResolveEntityNameAsync(db, c.EntityType, c.Id, ct);
            resolved.Add(new ResolvedSyncConflict(c, name));
        }
        return resolved;
    }

    /// <summary>
    /// Junta los cambios locales del tenant guardados despues de <paramref name="since"/>, incluidos los
    /// borrados. Las monedas e instituciones del sistema no viajan.
    /// </summary>
    private static async Task<SyncChanges> CollectLocalChangesAsync(AppDbContext db, DateTime since, Guid tenantId, CancellationToken ct)
    {
        // IgnoreQueryFilters: viajan tambien los tombstones (borrados locales).
        var currencies = await db.Currencies.IgnoreQueryFilters()
            .Where(x => !x.IsSystem && x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var institutions = await db.Institutions.IgnoreQueryFilters()
            .Where(x => !x.IsSystem && x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var accounts = await db.Accounts.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var accountPermissions = await db.AccountPermissions.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var accountCurrencies = await db.AccountCurrencies.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var accountIdentifiers = await db.AccountIdentifiers.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var payees = await db.Payees.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var payeeAliases = await db.PayeeAliases.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        // Categories include system rows, unlike currencies and institutions, so local edits to
        // system categories are also sent.
        var categories = await db.Categories.IgnoreQueryFilters()
            .Where(x => (x.IsSystem || x.TenantId == tenantId) && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var purchases = await db.Purchases.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var purchaseItems = await db.PurchaseItems.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var paycheckReceipts = await db.PaycheckReceipts.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var paycheckItems = await db.PaycheckItems.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var paycheckAllocations = await db.PaycheckAllocations.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var installmentPlans = await db.InstallmentPlans.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var transactions = await db.Transactions.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var transactionLines = await db.TransactionLines.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var billingCycles = await db.BillingCycles.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var fixedTermDeposits = await db.FixedTermDeposits.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var exchangeRates = await db.ExchangeRates.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var attachments = await db.Attachments.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);
        var attachmentFiles = await db.AttachmentFiles.IgnoreQueryFilters()
            .Where(x => x.TenantId == tenantId && x.UpdatedAt > since)
            .Select(x => SyncMappers.ToDto(x)).ToListAsync(ct);

        return new SyncChanges(
            currencies, institutions, accounts, accountPermissions, accountCurrencies, accountIdentifiers, payees, payeeAliases, categories,
            purchases, purchaseItems, paycheckReceipts, paycheckItems, paycheckAllocations, installmentPlans,
            transactions, transactionLines, billingCycles, fixedTermDeposits, exchangeRates, attachments, attachmentFiles);
    }

    /// <summary>
    /// Aplica el conjunto de entidades recibidas upsertando fila por fila, con los ids de
    /// <paramref name="forcedIds"/> y <paramref name="keepLocal"/> como excepciones al criterio LWW.
    /// Va en el orden del grafo de dependencias (raiz -> hojas) asi los FK siempre quedan apuntando a
    /// filas que ya existen. Devuelve los inserts que se descartaron por tener un padre inexistente.
    /// </summary>
    private static async Task<List<string>> ApplyServerChangesAsync(
        AppDbContext db, SyncChanges ch, Guid tenantId,
        HashSet<Guid> forcedIds, HashSet<Guid> keepLocal, CancellationToken ct)
    {
        // Roots come before children so each insert's parent is already tracked when its child is
        // added. Reordering would send more inserts down the orphan path.
        await UpsertManyAsync<Currency, CurrencyDto>(db, ch.Currencies, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<Institution, InstitutionDto>(db, ch.Institutions, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<Account, AccountDto>(db, ch.Accounts, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<AccountPermission, AccountPermissionDto>(db, ch.AccountPermissions, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<AccountCurrency, AccountCurrencyDto>(db, ch.AccountCurrencies, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<AccountIdentifier, AccountIdentifierDto>(db, ch.AccountIdentifiers, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<FixedTermDeposit, FixedTermDepositDto>(db, ch.FixedTermDeposits, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<Payee, PayeeDto>(db, ch.Payees, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<PayeeAlias, PayeeAliasDto>(db, ch.PayeeAliases, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<Category, CategoryDto>(db, ch.Categories, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<Purchase, PurchaseDto>(db, ch.Purchases, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<PurchaseItem, PurchaseItemDto>(db, ch.PurchaseItems, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<InstallmentPlan, InstallmentPlanDto>(db, ch.InstallmentPlans, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<Transaction, TransactionDto>(db, ch.Transactions, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<TransactionLine, TransactionLineDto>(db, ch.TransactionLines, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<PaycheckReceipt, PaycheckReceiptDto>(db, ch.PaycheckReceipts, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<PaycheckItem, PaycheckItemDto>(db, ch.PaycheckItems, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<PaycheckAllocation, PaycheckAllocationDto>(db, ch.PaycheckAllocations, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<BillingCycle, BillingCycleDto>(db, ch.BillingCycles, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<ExchangeRate, ExchangeRateDto>(db, ch.ExchangeRates, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<Attachment, AttachmentDto>(db, ch.Attachments, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);
        await UpsertManyAsync<AttachmentFile, AttachmentFileDto>(db, ch.AttachmentFiles, (e, d) => SyncMappers.ApplyFrom(e, d),
            SyncMappers.ToEntity, d => d.Id, d => d.UpdatedAt, d => d.IsDeleted, forcedIds, keepLocal, ct);

        // The suppression spans both save attempts and ends when this method returns.
        using var _ = SyncSuppressor.Suppress();
        try
        {
            await db.SaveChangesAsync(ct);
            // An empty list means no insert was dropped, so no skipped note is written.
            return new(); // Caso normal: se aplico todo
        }
        catch (DbUpdateException)
        {
            // Algun insert apunta a un padre que no existe: se sacan esos inserts y se reintenta.
            var skipped = await DetachOrphanInsertsAsync(db, ct);
            // When no orphan is found the failure has another cause. It is rethrown as-is and the
            // cycle ends as NetworkError with cursors unchanged.
            if (skipped.Count == 0) throw; // No habia huerfanos: el error es otro
            // If this retry also fails, the exception propagates and the whole batch is lost for
            // this cycle. The cursors are not advanced, so the next cycle pulls it again.
            await db.SaveChangesAsync(ct); // Segundo intento sin los huerfanos
            return skipped;
        }
    }

    /// <summary>
    /// Saca del change tracker los inserts cuyo padre (FK de una sola columna) no existe ni en el lote ni
    /// en la DB, y devuelve una descripcion de cada uno. Repite hasta que no quede ninguno, porque sacar
    /// un padre puede dejar huerfanos a sus hijos.
    /// </summary>
    private static async Task<List<string>> DetachOrphanInsertsAsync(AppDbContext db, CancellationToken ct)
    {
        var skipped = new List<string>();
        bool removedAny;
        do
        {
            removedAny = false;
            // The entries are copied to a list because detaching changes the tracker while it is
            // being walked.
            foreach (var entry in db.ChangeTracker.Entries().Where(e => e.State == EntityState.Added).ToList())
            {
                foreach (var fk in entry.Metadata.GetForeignKeys())
                {
                    // Only single-column keys whose value is a Guid are checked. Composite or
                    // non-Guid keys are never treated as orphans.
                    if (fk.Properties.Count != 1 || fk.PrincipalKey.Properties.Count != 1) continue;
                    var parentKey = entry.Property(fk.Properties[0].Name).CurrentValue;
                    if (parentKey is not Guid parentId) continue;

                    if (await PrincipalExistsAsync(db, fk, parentId, ct)) continue;

                    skipped.Add($"{entry.Metadata.ClrType.Name} {entry.Property("Id").CurrentValue} " +
                                $"sin {fk.PrincipalEntityType.ClrType.Name} {parentId}");
                    // A detached insert is left out of the save. Its children still point at it
                    // and are caught on the next pass of the loop.
                    entry.State = EntityState.Detached;
                    removedAny = true;
                    // One missing parent is enough, so the other keys of this entry are not
                    // checked.
                    break; // La entrada ya no esta en el lote: sigue con la proxima
                }
            }
        } while (removedAny);
        return skipped;
    }

    /// <summary>
    /// Indica si existe la fila padre de un FK: primero en el lote del change tracker y despues en la DB,
    /// sin filtros. El tipo del padre se conoce en tiempo de ejecucion, por eso la consulta a la DB va por
    /// reflexion.
    /// </summary>
    private static async Task<bool> PrincipalExistsAsync(AppDbContext db, Metadata.IForeignKey fk, Guid parentId, CancellationToken ct)
    {
        var principalType = fk.PrincipalEntityType.ClrType;
        var keyName = fk.PrincipalKey.Properties[0].Name;

        // Padre en el lote actual (agregado, modificado o sin cambios).
        var local = db.ChangeTracker.Entries().FirstOrDefault(e =>
            (e.State == EntityState.Added
             || e.State == EntityState.Modified
             || e.State == EntityState.Unchanged)
            && e.Metadata.ClrType == principalType
            && Equals(e.Property(keyName).CurrentValue, parentId));
        if (local is not null) return true;

        // DB: el metodo generico cerrado sobre el tipo del padre.
        return await (Task<bool>)ExistsInDbMethod.MakeGenericMethod(principalType).Invoke(null, [db, keyName, parentId, ct])!;
    }

    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        // Se intenta sincronizar cuando la red vuelve a estar activa.
        if (e.NetworkAccess == NetworkAccess.Internet && _auth.IsAuthenticated)
            _ = TriggerSyncAsync();
    }

    private void OnAuthStateChanged(object? sender, EventArgs e)
    {
        if (_auth.IsAuthenticated)
        {
            // ¿Cambio de tenant sin cerrar la app (login cruzado)? Se borra la data local antes de sincronizar
            // para no mezclar datos de otro tenant. Con _lastKnownTenantId en null no se borra nada.
            var tenantChanged = _lastKnownTenantId.HasValue
                                && _lastKnownTenantId != _auth.TenantId;
            _lastKnownTenantId = _auth.TenantId;

            if (tenantChanged)
            {
                // The reset triggers a sync itself when it finishes. Triggering here as well would
                // race the deletes. A failed reset triggers none: its error is recorded as a sync's.
                _ = ResetLocalDataAsync() // El propio método dispara el TriggerSyncAsync al terminar
                    .ContinueWith(t =>
                    {
                        RecordError(Describe(t.Exception!.InnerException!));
                        SetState(SyncState.NetworkError);
                    }, TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
                _ = TriggerSyncAsync();
            }
        }
        else
        {
            // Logout: se olvidan los cursores de sync. El tenant se recuerda, asi un login a otro tenant
            // borra la data local (ver arriba).
            // Logout forgets only the cursors. Local rows stay, and the next login to the same tenant
            // sends everything again because the cursor is null.
            AppPreferences.Remove(LastSyncAtKey);
            AppPreferences.Remove(LastPushAtKey);
            _lastSyncAt = null;
            _lastPushAt = null;
            SetState(SyncState.NeverSynced);
        }
    }

    /// <summary>
    /// Empuja los cambios locales pendientes y espera a que el ciclo termine. Pensado para justo antes de
    /// cerrar la app: el disparador normal (<see cref="ScheduleSync"/>) tiene 3 segundos de
    /// debounce, así que un cambio guardado poco antes de cerrar podria no haber subido todavía.
    /// </summary>
    public async Task<bool> FlushPendingChangesAsync(CancellationToken ct = default)
    {
        // Espera a que termine el ciclo en curso; si no, el Trigger de abajo se descartaria por el lock.
        await _syncLock.WaitAsync(ct);
        _syncLock.Release();

        await TriggerSyncAsync(ct);

        // Synced y HasConflicts indican que el ciclo termino bien.
        return _state is SyncState.Synced or SyncState.HasConflicts;
    }

    private void SetState(SyncState newState)
    {
        // Setting the same state again raises no event, so listeners see only real transitions.
        if (_state == newState) return;
        _state = newState;
        StateChanged?.Invoke(this, newState);
    }

    /// <summary>Registra ids guardados localmente mientras corre un sync, para conservarlos al aplicar los cambios del servidor.</summary>
    public void RecordLocalChanges(IReadOnlyCollection<Guid> ids)
    {
        // Outside a cycle nothing is recorded. Those saves are picked up by the UpdatedAt cursor
        // on the next push.
        if (!_syncInFlight) return;
        // Duplicate ids are ignored. The set holds each id once, no matter how many times it is
        // saved.
        foreach (var id in ids) _changedWhileSyncing.TryAdd(id, 0);
    }

    /// <summary>Lee una fecha guardada en las preferencias (formato round-trip). null si no hay o no se pudo leer.</summary>
    private static DateTime? LoadDate(string key)
    {
        // DateTimeStyles.RoundtripKind respeta el Kind que trae el texto (Z para UTC, +hh:mm para offset).
        // Sin esto quedaria Kind.Unspecified y las comparaciones con fechas UTC darian mal.
        return DateTime.TryParse(AppPreferences.Get(key, string.Empty),
                   null, DateTimeStyles.RoundtripKind, out var dt)
            ? dt
            : null;
    }

    /// <summary>Id estable del dispositivo: se crea la primera vez y queda guardado en las preferencias.</summary>
    private static Guid LoadOrCreateDeviceId()
    {
        var raw = AppPreferences.Get(DeviceIdKey, string.Empty);
        // A stored id that cannot be parsed is replaced with a new one, which is written back over
        // it.
        if (Guid.TryParse(raw, out var existing)) return existing;

        var created = Guid.NewGuid();
        AppPreferences.Set(DeviceIdKey, created.ToString());
        return created;
    }
}
