/*
 * Wraps the tenant and membership HTTP routes in typed async methods, each of which first asks the
 * auth service for a valid access token and then makes one authenticated call through ApiClient.
 * When no token is available or the server answers with a non-success status, the query methods
 * return an empty list or null. The mutating methods return an (Ok, Error) pair instead. Error is
 * the server's detail text when ReadDetailAsync can extract one, and it stays null when there was
 * no token. No state is kept between calls, so the methods can be called in any order.
 */
using System.Net.Http.Json;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Maui.Services;

public sealed record TenantUserDto(Guid Id, string DisplayName, string Email);

public sealed class TenantApiService(ApiClient api, IAuthService auth)
{
    public async Task<List<TenantUserDto>> GetTenantUsersAsync(CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        // A missing token yields the same empty list as a tenant with no users, so callers cannot
        // tell the two cases apart from the result.
        if (token is null) return [];

        var response = await api.GetAuthenticatedAsync("api/tenant/users", token, ct);
        if (!response.IsSuccessStatusCode) return [];

        // A body that is the JSON literal null deserialises to null, and the coalesce turns it
        // into an empty list.
        return await response.Content.ReadFromJsonAsync<List<TenantUserDto>>(ct) ?? [];
    }

    public async Task<List<TenantMemberDto>> GetMembersAsync(Guid tenantId, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return [];

        var response = await api.GetAuthenticatedAsync($"api/tenants/{tenantId}/members", token, ct);
        if (!response.IsSuccessStatusCode) return [];

        return await response.Content.ReadFromJsonAsync<List<TenantMemberDto>>(ct) ?? [];
    }

    public async Task<(bool Ok, string? Error)> UpdateMemberRoleAsync(Guid tenantId, Guid userId, TenantRole role, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        // No token gives failure with a null message, whereas a server rejection may carry the
        // detail text read below.
        if (token is null) return (false, null);

        var request = new UpdateMemberRoleRequest(role);
        var response = await api.PatchAuthenticatedAsync($"api/tenants/{tenantId}/members/{userId}/role", request, token, ct);
        if (response.IsSuccessStatusCode) return (true, null);

        var detail = await ReadDetailAsync(response, ct);
        return (false, detail);
    }

    public async Task<(bool Ok, string? Error)> RemoveMemberAsync(Guid tenantId, Guid userId, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return (false, null);

        var response = await api.DeleteAuthenticatedAsync($"api/tenants/{tenantId}/members/{userId}", token, ct);
        if (response.IsSuccessStatusCode) return (true, null);

        var detail = await ReadDetailAsync(response, ct);
        return (false, detail);
    }

    public async Task<(bool Ok, string? Error)> InviteByEmailAsync(Guid tenantId, string email, TenantRole role, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return (false, null);

        var request = new InviteByEmailRequest(email, role);
        var response = await api.PostAuthenticatedAsync($"api/tenants/{tenantId}/invitations/email", request, token, ct);
        if (response.IsSuccessStatusCode) return (true, null);

        var detail = await ReadDetailAsync(response, ct);
        return (false, detail);
    }

    /// <summary>
    /// Returns null both when no token is available and when the server rejects the request.
    /// expiresInDays and name go into the request unchanged, nulls included.
    /// </summary>
    public async Task<GeneratedCodeResponse?> GenerateCodeAsync(Guid tenantId, TenantRole role, int? expiresInDays = null, string? name = null, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return null;

        var request = new GenerateCodeRequest(role, expiresInDays, name);
        var response = await api.PostAuthenticatedAsync($"api/tenants/{tenantId}/invitations/code", request, token, ct);
        if (!response.IsSuccessStatusCode) return null;

        return await response.Content.ReadFromJsonAsync<GeneratedCodeResponse>(ct);
    }

    public async Task<List<TenantInvitationDto>> GetInvitationsAsync(Guid tenantId, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return [];

        var response = await api.GetAuthenticatedAsync($"api/tenants/{tenantId}/invitations", token, ct);
        if (!response.IsSuccessStatusCode) return [];

        return await response.Content.ReadFromJsonAsync<List<TenantInvitationDto>>(ct) ?? [];
    }

    /// <summary>
    /// Reports only success or failure; unlike the other mutating calls, it never reads an error
    /// detail from the response.
    /// </summary>
    public async Task<bool> RevokeInvitationAsync(Guid tenantId, Guid invId, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return false;

        var response = await api.DeleteAuthenticatedAsync($"api/tenants/{tenantId}/invitations/{invId}", token, ct);
        return response.IsSuccessStatusCode;
    }

    public async Task<(bool Ok, string? Error)> RenameTenantAsync(Guid tenantId, string name, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return (false, null);

        var request = new RenameTenantRequest(name);
        var response = await api.PatchAuthenticatedAsync($"api/tenants/{tenantId}/name", request, token, ct);
        if (response.IsSuccessStatusCode) return (true, null);

        var detail = await ReadDetailAsync(response, ct);
        return (false, detail);
    }

    public async Task<(bool Ok, string? Error)> LeaveSpaceAsync(Guid tenantId, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return (false, null);

        // Targets the members/self route rather than passing a user id.
        var response = await api.DeleteAuthenticatedAsync($"api/tenants/{tenantId}/members/self", token, ct);
        if (response.IsSuccessStatusCode) return (true, null);

        var detail = await ReadDetailAsync(response, ct);
        return (false, detail);
    }

    public async Task<(bool Ok, string? Error)> DeleteTenantAsync(Guid tenantId, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return (false, null);

        var response = await api.DeleteAuthenticatedAsync($"api/tenants/{tenantId}", token, ct);
        if (response.IsSuccessStatusCode) return (true, null);

        var detail = await ReadDetailAsync(response, ct);
        return (false, detail);
    }

    public async Task<List<DeletedTenantDto>> GetDeletedTenantsAsync(CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return [];

        var response = await api.GetAuthenticatedAsync("api/tenants/deleted", token, ct);
        if (!response.IsSuccessStatusCode) return [];

        return await response.Content.ReadFromJsonAsync<List<DeletedTenantDto>>(ct) ?? [];
    }

    public async Task<(AuthResponse? Result, string? Error)> ReactivateTenantAsync(Guid tenantId, CancellationToken ct = default)
    {
        var token = await auth.GetValidAccessTokenAsync(ct);
        if (token is null) return (null, null);

        // Posts an empty anonymous object as the JSON body. On success the body is read as an
        // AuthResponse, which is null if the body is JSON null, so a null Result can go with a
        // null Error.
        var response = await api.PostAuthenticatedAsync($"api/tenants/{tenantId}/reactivate", new { }, token, ct);
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<AuthResponse>(ct);
            return (result, null);
        }

        var detail = await ReadDetailAsync(response, ct);
        return (null, detail);
    }

    /// <summary>
    /// Reads the error body as a JSON object and returns its detail entry as text. Any failure,
    /// such as an empty or non-JSON body, is caught and yields null.
    /// </summary>
    private static async Task<string?> ReadDetailAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>(ct);
            // The comparison with true handles a null dictionary, because the null-conditional
            // call then produces null rather than false. A JSON string value comes back as its
            // text, for example "Name taken", without quotes.
            return error?.TryGetValue("detail", out var detail) == true ? detail?.ToString() : null;
        }
        catch
        {
            return null;
        }
    }
}
