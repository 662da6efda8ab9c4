/*
 * Manages the signed-in session against the backend API and also serves as the tenant context.
 * Login, refresh, tenant switch, invitation acceptance and profile updates each end in
 * PersistAsync, which writes the tokens to secure storage, decodes the JWT claims into the cached
 * fields and raises AuthStateChanged. GetValidAccessTokenAsync is the entry point the other
 * authenticated calls use: on first use it reloads the session from storage, and it refreshes when
 * the token is close to expiry. A logout clears both storage and every cached field.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Security.Claims;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Lansanex.MyFinances.Maui.Services;

public sealed class AuthService : IAuthService, ITenantContext
{
    /// <summary>
    /// Secure-storage keys for the persisted session; LogoutAsync removes all four.
    /// </summary>
    private const string AccessTokenKey = "auth.accessToken";
    private const string RefreshTokenKey = "auth.refreshToken";
    private const string RefreshExpiresKey = "auth.refreshExpiresAt";
    private const string TenantNameKey = "auth.tenantName";

    private ApiClient _api;
    private IServiceScopeFactory _scopes;
    private string? _accessTokenCache;
    /// <summary>
    /// UTC expiry of the cached access token, taken from the JWT; DateTime.MinValue means unknown
    /// or expired and forces a refresh on the next GetValidAccessTokenAsync.
    /// </summary>
    private DateTime _accessExpiresAt;
    private Guid? _userId;
    private Guid? _tenantId;
    private string? _displayName;
    private string? _email;
    private string? _tenantName;
    private bool _hasPendingInvitations;
    private IReadOnlyList<MembershipInfo>? _memberships;
    /// <summary>
    /// Lets only one refresh run at a time, so concurrent callers cannot send the same refresh
    /// token twice.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public AuthService(ApiClient api, IServiceScopeFactory scopes)
    {
        _api = api;
        _scopes = scopes;
    }

    /// <summary>
    /// Both the subject and tenantId claims must have parsed as Guids; a token missing either
    /// counts as signed out.
    /// </summary>
    public bool IsAuthenticated => _userId.HasValue && _tenantId.HasValue;
    public Guid? UserId => _userId;
    public Guid? TenantId => _tenantId;
    public string? DisplayName => _displayName;
    public string? Email => _email;
    public string? TenantName => _tenantName;
    public bool HasPendingInvitations => _hasPendingInvitations;
    public IReadOnlyList<MembershipInfo>? Memberships => _memberships;

    /// <summary>
    /// Once the user has dismissed pending invitations, later auth responses cannot raise the flag
    /// again until LogoutAsync resets this.
    /// </summary>
    private bool _pendingInvitationsSeen;

    public void ClearPendingInvitationsFlag()
    {
        _hasPendingInvitations = false;
        _pendingInvitationsSeen = true;
    }

    public event EventHandler? AuthStateChanged;

    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        HttpResponseMessage response;
        try
        {
            response = await _api.PostAnonymousAsync("api/auth/login", new { emailOrUsername = email, password }, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return new LoginResult(false, "No se pudo conectar con el servidor. Verificá la URL de la API en Configuracion.");
        }

        if (!response.IsSuccessStatusCode)
        {
            // A 403 is taken to mean an unconfirmed email. A "detail" field in the body replaces
            // the default message, and an unreadable body keeps that default.
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                string detail = "Confirma tu email antes de ingresar.";
                try
                {
                    var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(ct);
                    if (body?.TryGetValue("detail", out var d) == true) detail = d?.ToString() ?? detail;
                }
                catch {}
                return new LoginResult(false, detail, EmailNotConfirmed: true);
            }
            // Every other non-success status gets the same credentials message.
            return new LoginResult(false, "Email o contraseña incorrectos.");
        }

        var auth = await response.Content.ReadFromJsonAsync<AuthResponse>(ct);
        if (auth is null)
        {
            return new LoginResult(false, "Respuesta inesperada del servidor.");
        }

        await PersistAsync(auth);
        NotifyAuthChanged();
        return new LoginResult(true);
    }

    public async Task<bool> RefreshTokenAsync(CancellationToken ct = default)
    {
        await _refreshLock.WaitAsync(ct);
        try
        {
            // No stored refresh token means there is no session to renew, so it returns false
            // without calling the server.
            var refreshToken = await Task.Run(() => AppSecureStorage.GetAsync(RefreshTokenKey));
            if (string.IsNullOrEmpty(refreshToken)) return false;

            var expiresRaw = await Task.Run(() => AppSecureStorage.GetAsync(RefreshExpiresKey));
            // The value was written with the "O" format in PersistAsync, so RoundtripKind restores
            // it as UTC. A missing or unparseable value skips this local check and leaves the
            // decision to the server.
            if (expiresRaw is not null && DateTime.TryParse(expiresRaw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var refreshExp))
            {
                if (refreshExp <= DateTime.UtcNow)
                {
                    // An expired refresh token ends the session locally without a network call.
                    await LogoutAsync();
                    return false;
                }
            }

            try
            {
                var response = await _api.PostAnonymousAsync("api/auth/refresh", new { refreshToken }, ct);
                if (!response.IsSuccessStatusCode)
                {
                    // The server refused the refresh token, so the whole session is cleared.
                    await LogoutAsync();
                    return false;
                }

                var body = await response.Content.ReadFromJsonAsync<AuthResponse>(ct);
                // An empty body fails the refresh but keeps the session.
                if (body is null) return false;
                // A logout (or a new session) while the request was in flight wins: the answer is dropped.
                if (await Task.Run(() => AppSecureStorage.GetAsync(RefreshTokenKey)) != refreshToken) return false;
                await PersistAsync(body);
                NotifyAuthChanged();
                return true;
            }
            catch (HttpRequestException)
            {
                // A network failure keeps the stored session, so a later call can retry.
                return false;
            }
            // The HttpClient timeout is a network error too; a cancellation asked for with ct still propagates.
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                return false;
            }
        }
        finally { _refreshLock.Release(); }
    }

    public async Task<Guid?> EnsureUserIdAsync(CancellationToken ct = default)
    {
        // The first call after app start has no decoded claims yet; loading the token from storage
        // fills _userId.
        if (_userId is null) await GetValidAccessTokenAsync(ct);
        return _userId;
    }

    public async Task<string?> GetValidAccessTokenAsync(CancellationToken ct = default)
    {
        // Captured before the lazy load, so a session restored from storage can be announced
        // exactly once below.
        var wasAuthenticated = IsAuthenticated;

        if (string.IsNullOrEmpty(_accessTokenCache))
        {
            _accessTokenCache = await Task.Run(() => AppSecureStorage.GetAsync(AccessTokenKey));
            if (string.IsNullOrEmpty(_accessTokenCache)) return null;
            // Decoding fills the user, tenant, name, email and expiry fields from the stored
            // token.
            DecodeAndCacheClaims(_accessTokenCache);
            if (_tenantName is null)
            {
                _tenantName = await Task.Run(() => AppSecureStorage.GetAsync(TenantNameKey));
            }
        }

        // Refreshes when fewer than 5 minutes remain. Expiry 3 minutes away: 3 < 5, so it
        // refreshes; 20 minutes away returns the cached token. MinValue gives a large negative
        // span and always refreshes.
        if (_accessExpiresAt - DateTime.UtcNow < TimeSpan.FromMinutes(5))
        {
            // A failed refresh yields null, and callers treat that as not authenticated.
            if (!await RefreshTokenAsync(ct)) return null;
        }
        else if (!wasAuthenticated && IsAuthenticated)
        {
            NotifyAuthChanged();
        }

        return _accessTokenCache;
    }

    public async Task<bool> HasStoredSessionAsync()
    {
        // Only checks that a token exists, not whether it is still valid.
        if (!string.IsNullOrEmpty(_accessTokenCache)) return true;
        var token = await Task.Run(() => AppSecureStorage.GetAsync(AccessTokenKey));
        return !string.IsNullOrEmpty(token);
    }

    public async Task LogoutAsync()
    {
        // Storage is cleared first, so a refresh in flight sees a different refresh token and
        // drops its answer.
        AppSecureStorage.Remove(AccessTokenKey);
        AppSecureStorage.Remove(RefreshTokenKey);
        AppSecureStorage.Remove(RefreshExpiresKey);
        AppSecureStorage.Remove(TenantNameKey);

        _accessTokenCache = null;
        _userId = null;
        _tenantId = null;
        _displayName = null;
        _email = null;
        _tenantName = null;
        _memberships = null;
        _hasPendingInvitations = false;
        // Reset so that the next session can show pending invitations again.
        _pendingInvitationsSeen = false;
        _accessExpiresAt = DateTime.MinValue;

        NotifyAuthChanged();
        await Task.CompletedTask;
    }

    /// <summary>Cambia el tenant activo del usuario: pide al backend un nuevo JWT con ese tenant,
    /// persiste la sesión y dispara AuthStateChanged, lo que basta para refrescar moneda y cuentas.
    /// El usuario debe ser miembro del tenant destino; si no, el backend responde 403 y no se hace nada.</summary>
    public async Task SwitchTenantAsync(Guid tenantId, CancellationToken ct = default)
    {
        var accessToken = await GetValidAccessTokenAsync(ct: ct);
        // Without a valid session nothing is sent.
        if (accessToken is null) return;

        var response = await _api.PostAuthenticatedAsync(
            "api/auth/switch-tenant",
            new SwitchTenantRequest(tenantId),
            accessToken,
            ct);

        // A refused switch leaves the current session and tenant unchanged.
        if (!response.IsSuccessStatusCode) return;

        var body = await response.Content.ReadFromJsonAsync<AuthResponse>(ct);
        // An empty body is also treated as no change.
        if (body is null) return;

        await PersistAsync(body);
        NotifyAuthChanged();
    }

    /// <summary>Acepta una invitacion a un tenant por token. Devuelve exito.</summary>
    public async Task<LoginResult> AcceptInvitationAsync(string invitationToken, CancellationToken ct = default)
    {
        var accessToken = await GetValidAccessTokenAsync(ct: ct);
        // The failure messages in this method are Spanish user-facing text returned in the
        // LoginResult.
        if (accessToken is null)
            return new LoginResult(false, "No estas autenticado.");

        HttpResponseMessage response;
        try
        {
            response = await _api.PostAuthenticatedAsync(
                "api/auth/accept-invitation",
                new AcceptInvitationRequest(invitationToken),
                accessToken,
                ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return new LoginResult(false, "No se pudo conectar con el servidor.");
        }

        // The server's "detail" text is preferred; an unreadable body keeps the generic message.
        if (!response.IsSuccessStatusCode)
        {
            string msg = "No se pudo aceptar la invitacion.";
            try
            {
                var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(ct);
                if (body?.TryGetValue("detail", out var d) == true) msg = d?.ToString() ?? msg;
            }
            catch { }
            return new LoginResult(false, msg);
        }

        var auth = await response.Content.ReadFromJsonAsync<AuthResponse>(ct);
        if (auth is null)
            return new LoginResult(false, "Respuesta inesperada del servidor.");

        await PersistAsync(auth);
        NotifyAuthChanged();
        return new LoginResult(true);
    }

    /// <summary>Recarga la lista de tenants del usuario (fuera del JWT) y actualiza memberships.</summary>
    public async Task<IReadOnlyList<MembershipInfo>> GetMyTenantsAsync(CancellationToken ct = default)
    {
        var accessToken = await GetValidAccessTokenAsync(ct: ct);
        if (accessToken is null)
            return _memberships ?? Array.Empty<MembershipInfo>();

        try
        {
            var response = await _api.GetAuthenticatedAsync("api/auth/tenants/mine", accessToken, ct);
            if (!response.IsSuccessStatusCode)
                return _memberships ?? Array.Empty<MembershipInfo>();

            var list = await response.Content.ReadFromJsonAsync<List<MembershipInfo>>(ct);
            // A null list leaves the previous memberships in place.
            if (list is not null)
                _memberships = list.AsReadOnly();
            return _memberships ?? Array.Empty<MembershipInfo>();
        }
        catch
        {
            return _memberships ?? Array.Empty<MembershipInfo>();
        }
    }

    public async Task<IReadOnlyList<PendingInvitationDto>> GetMyInvitationsAsync(CancellationToken ct = default)
    {
        var accessToken = await GetValidAccessTokenAsync(ct: ct);
        // Returns an empty list whether there is no session, an error status or an exception, so
        // callers cannot tell these apart from having no invitations.
        if (accessToken is null) return Array.Empty<PendingInvitationDto>();
        try
        {
            var response = await _api.GetAuthenticatedAsync("api/auth/my-invitations", accessToken, ct);
            if (!response.IsSuccessStatusCode) return Array.Empty<PendingInvitationDto>();
            var list = await response.Content.ReadFromJsonAsync<List<PendingInvitationDto>>(ct);
            return list?.AsReadOnly() ?? (IReadOnlyList<PendingInvitationDto>)Array.Empty<PendingInvitationDto>();
        }
        catch { return Array.Empty<PendingInvitationDto>(); }
    }

    /// <summary>
    /// Same flow as AcceptInvitationAsync but the invitation is identified by its id; success
    /// replaces the session with the returned tokens.
    /// </summary>
    public async Task<LoginResult> AcceptInvitationByIdAsync(Guid invitationId, CancellationToken ct = default)
    {
        var accessToken = await GetValidAccessTokenAsync(ct: ct);
        if (accessToken is null) return new LoginResult(false, "No estas autenticado.");

        HttpResponseMessage response;
        try
        {
            response = await _api.PostAuthenticatedAsync(
                "api/auth/accept-invitation-by-id",
                new AcceptInvitationByIdRequest(invitationId),
                accessToken,
                ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return new LoginResult(false, "No se pudo conectar con el servidor.");
        }

        if (!response.IsSuccessStatusCode)
        {
            string msg = "No se pudo aceptar la invitacion.";
            try
            {
                var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(ct);
                if (body?.TryGetValue("detail", out var d) == true) msg = d?.ToString() ?? msg;
            }
            catch { }
            return new LoginResult(false, msg);
        }

        var auth = await response.Content.ReadFromJsonAsync<AuthResponse>(ct);
        if (auth is null) return new LoginResult(false, "Respuesta inesperada del servidor.");

        await PersistAsync(auth);
        NotifyAuthChanged();
        return new LoginResult(true);
    }

    /// <summary>
    /// Sends the same id request record as the accept call. Success does not change the session, so
    /// no event is raised.
    /// </summary>
    public async Task<LoginResult> RejectInvitationByIdAsync(Guid invitationId, CancellationToken ct = default)
    {
        var accessToken = await GetValidAccessTokenAsync(ct: ct);
        if (accessToken is null) return new LoginResult(false, "No estas autenticado.");

        HttpResponseMessage response;
        try
        {
            response = await _api.PostAuthenticatedAsync(
                "api/auth/reject-invitation-by-id",
                new AcceptInvitationByIdRequest(invitationId),
                accessToken,
                ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return new LoginResult(false, "No se pudo conectar con el servidor.");
        }

        if (response.IsSuccessStatusCode)
            return new LoginResult(true);

        string msg = "No se pudo rechazar la invitacion.";
        try
        {
            var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(ct);
            if (body?.TryGetValue("detail", out var d) == true) msg = d?.ToString() ?? msg;
        }
        catch { }
        return new LoginResult(false, msg);
    }

    /// <summary>Aplica un AuthResponse ya obtenido (ej: por SignalR JoinAsync) sin hit HTTP adicional.</summary>
    public async Task ApplyAuthResponseAsync(AuthResponse body, CancellationToken ct = default)
    {
        await PersistAsync(body);
        NotifyAuthChanged();
    }

    /// <summary>Invoca /api/auth/profile (PATCH) para actualizar el nombre del usuario autenticado.
    /// En caso de exito persiste el delta y refresca state (displayName + AuthStateChanged). Devuelve el detail del error si falla.</summary>
    public async Task<(bool Success, string? Error)> UpdateDisplayNameAsync(string displayName, CancellationToken ct = default)
    {
        var accessToken = await GetValidAccessTokenAsync(ct: ct);
        // A null error means there is no session, as opposed to a server-supplied detail.
        if (accessToken is null) return (false, null);

        var response = await _api.PatchAuthenticatedAsync(
            "api/auth/profile",
            new UpdateDisplayNameRequest(displayName),
            accessToken,
            ct);

        if (!response.IsSuccessStatusCode)
        {
            var detail = await ReadDetailAsync(response, ct);
            return (false, detail);
        }

        var body = await response.Content.ReadFromJsonAsync<AuthResponse>(ct);
        if (body is null) return (false, "Respuesta inesperada del servidor.");

        await PersistAsync(body);
        NotifyAuthChanged();
        return (true, null);
    }

    /// <summary>Invoca /api/auth/change-password. No renueva el JWT; un re-login posterior trae el jti nuevo (invalida sesiones viejas).</summary>
    public async Task<(bool Success, string? Error)> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var accessToken = await GetValidAccessTokenAsync(ct: ct);
        if (accessToken is null) return (false, null);

        var response = await _api.PostAuthenticatedAsync(
            "api/auth/change-password",
            new ChangePasswordRequest(currentPassword, newPassword),
            accessToken,
            ct);

        // Success leaves the current tokens and cached state untouched.
        if (response.IsSuccessStatusCode) return (true, null);

        var detail = await ReadDetailAsync(response, ct);
        return (false, detail);
    }

    /// <summary>
    /// Returns the "detail" field of a JSON error body, or null when the body is empty, not JSON or
    /// lacks that key.
    /// </summary>
    private static async Task<string?> ReadDetailAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<Dictionary<string, object?>>(ct);
            if (body is not null && body.TryGetValue("detail", out var d)) return d?.ToString();
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Order matters: the tokens are stored, then the claims are decoded, and only then is the
    /// display name fallback checked, because decoding has just overwritten _displayName.
    /// </summary>
    private async Task PersistAsync(AuthResponse body)
    {
        await AppSecureStorage.SetAsync(AccessTokenKey, body.AccessToken);
        await AppSecureStorage.SetAsync(RefreshTokenKey, body.RefreshToken);
        // Written in round-trip "O" format so RefreshTokenAsync can parse it back with
        // RoundtripKind.
        await AppSecureStorage.SetAsync(RefreshExpiresKey, body.RefreshExpiresAt.ToString("O"));

        _accessTokenCache = body.AccessToken;
        DecodeAndCacheClaims(body.AccessToken);
        // Fills the name only when the token carried no displayName claim.
        if (_displayName is null) _displayName = body.DisplayName;
        // A response without a tenant name keeps the previously stored one.
        if (body.TenantName is not null)
        {
            _tenantName = body.TenantName;
            await AppSecureStorage.SetAsync(TenantNameKey, body.TenantName);
        }
        if (body.Memberships is not null)
            _memberships = body.Memberships;
        // The server's flag is masked by one the user has already dismissed in this session.
        _hasPendingInvitations = body.HasPendingInvitations && !_pendingInvitationsSeen;

        // Si el backend informa el tenant y su moneda por defecto, se guarda localmente
        // con su DefaultCurrencyId para que las cuentas que se cargen despues compartan la moneda.
        if (body.TenantId is Guid createdTenantId && body.DefaultCurrencyId is Guid defaultCurrencyId)
        {
            await UpsertLocalTenantAsync(createdTenantId, defaultCurrencyId);
        }
    }

    /// <summary>Upsert del tenant útil en local: lo usa AccountFormViewModel.ResolveCurrencyIdAsync.
    /// Resuelve IUnitOfWork con su propio scope (AuthService es singleton y no puede depender de scoped services directamente).</summary>
    private async Task UpsertLocalTenantAsync(Guid tenantId, Guid defaultCurrencyId)
    {
        // The scope, and with it the unit of work, is disposed when the method ends.
        using var scope = _scopes.CreateScope();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

        var existing = await uow.Tenants.GetByIdAsync(tenantId);
        if (existing is null)
        {
            await uow.Tenants.AddAsync(new Tenant
            {
                Id = tenantId,
                DefaultCurrencyId = defaultCurrencyId,
            });
        }
        else if (existing.DefaultCurrencyId != defaultCurrencyId)
        {
            existing.DefaultCurrencyId = defaultCurrencyId;
            uow.Tenants.Update(existing);
        }
        else
        {
            return;
        }

        await uow.SaveChangesAsync();
    }

    private void DecodeAndCacheClaims(string accessToken)
    {
        try
        {
            var handler = new JwtSecurityTokenHandler();
            var jwt = handler.ReadJwtToken(accessToken);
            // ValidTo is interpreted as UTC, so the subtraction against DateTime.UtcNow in
            // GetValidAccessTokenAsync compares like with like.
            _accessExpiresAt = DateTime.SpecifyKind(jwt.ValidTo, DateTimeKind.Utc);

            // A subject or tenantId claim that is not a Guid becomes null, which makes
            // IsAuthenticated false.
            _userId = Guid.TryParse(jwt.Subject, out var uid) ? uid : null;
            _tenantId = Guid.TryParse(jwt.Claims.FirstOrDefault(c => c.Type == "tenantId")?.Value, out var tid) ? tid : null;
            _displayName = jwt.Claims.FirstOrDefault(c => c.Type == "displayName")?.Value;
            _email = jwt.Claims.FirstOrDefault(c => c.Type == "email")?.Value;
        }
        catch
        {
            // An unreadable token only resets the expiry; the earlier claim fields are kept, and
            // the next validity check triggers a refresh.
            _accessExpiresAt = DateTime.MinValue;
        }
    }

    private void NotifyAuthChanged() => AuthStateChanged?.Invoke(this, EventArgs.Empty);
}
