/*
 * Wraps an injected HttpClient in helpers for anonymous and bearer-authenticated requests. Each
 * authenticated method builds its own HttpRequestMessage, attaches the token and returns the raw
 * response without checking its status, so callers read the status code and body themselves.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Lansanex.MyFinances.Maui.Services;

public sealed class ApiClient {
    /// <summary>
    /// Shared client whose default headers are never changed, so one instance serves both anonymous
    /// and authenticated calls.
    /// </summary>
    private readonly HttpClient _http;

    public ApiClient(HttpClient http) {
        _http = http;
    }

    /// <summary>Calls that don't depend on an authenticated session (creating a session).</summary>
    public Task<HttpResponseMessage> PostAnonymousAsync(string path, object body, CancellationToken ct = default)
        => _http.PostAsJsonAsync(path, body, ct);

    public Task<HttpResponseMessage> GetAnonymousAsync(string path, CancellationToken ct = default)
        => _http.GetAsync(path, ct);

    /// <summary>Authenticated call with an explicit token.</summary>
    public async Task<HttpResponseMessage> PostAuthenticatedAsync(string path, object body, string accessToken, CancellationToken ct = default) {
        var request = new HttpRequestMessage(HttpMethod.Post, path) {
            Content = JsonContent.Create(body),
        };
        // The token goes on this request only, so concurrent calls with other tokens or anonymous
        // calls on the same client never carry it.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // A 4xx or 5xx status comes back normally as the response; only transport failures or
        // cancellation through ct throw.
        return await _http.SendAsync(request, ct);
    }

    /// <summary>Authenticated GET (user-scoped resources: accounts, currencies…).</summary>
    public async Task<HttpResponseMessage> GetAuthenticatedAsync(string path, string accessToken, CancellationToken ct = default) {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await _http.SendAsync(request, ct);
    }

    /// <summary>Authenticated PATCH.</summary>
    public async Task<HttpResponseMessage> PatchAuthenticatedAsync(string path, object body, string accessToken, CancellationToken ct = default) {
        var request = new HttpRequestMessage(HttpMethod.Patch, path) {
            Content = JsonContent.Create(body),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await _http.SendAsync(request, ct);
    }

    /// <summary>Authenticated DELETE (no body).</summary>
    public async Task<HttpResponseMessage> DeleteAuthenticatedAsync(string path, string accessToken, CancellationToken ct = default) {
        // DELETE sends no content, so the path alone identifies the resource.
        var request = new HttpRequestMessage(HttpMethod.Delete, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await _http.SendAsync(request, ct);
    }
}
