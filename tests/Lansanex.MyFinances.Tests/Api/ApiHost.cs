using System.Net.Http.Headers;
using System.Net.Http.Json;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Lansanex.MyFinances.Tests.Api;

/// <summary>The API stand-in in memory, on its own temp data folder (kept when a second host reuses it).</summary>
public sealed class ApiHost : IDisposable
{
    public const string Ana = "ana@example.com", AnaPassword = "ana12345", Bruno = "bruno@example.com", BrunoPassword = "bruno12345";

    private readonly WebApplicationFactory<Lansanex.MyFinances.Api.Stub.Program> _factory;
    private readonly bool _ownsFolder;

    public ApiHost(string? folder = null)
    {
        // Only a folder created here is deleted on Dispose; a folder passed in stays for the host
        // that made it.
        _ownsFolder = folder is null;
        Folder = folder ?? Directory.CreateTempSubdirectory("mf-api-").FullName;
        _factory = new WebApplicationFactory<Lansanex.MyFinances.Api.Stub.Program>()
            .WithWebHostBuilder(b => b.UseSetting("Api:DataFolder", Folder));
        Client = _factory.CreateClient();
    }

    public string Folder { get; }
    public HttpClient Client { get; }

    public Task<HttpResponseMessage> Send(HttpMethod method, string path, AuthResponse? session, object? body = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        // A null session sends no Authorization header, as for login.
        if (session is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        return Client.SendAsync(request);
    }

    /// <summary>Sends the call, requires a 2xx and reads the answer.</summary>
    public async Task<T> Call<T>(HttpMethod method, string path, AuthResponse? session, object? body = null)
    {
        var response = await Send(method, path, session, body);
        // The failure message carries the path, status code and body.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    public Task<AuthResponse> Login(string email, string password) =>
        Call<AuthResponse>(HttpMethod.Post, "api/auth/login", null, new { emailOrUsername = email, password });

    public async Task<AuthResponse> NewSpace(string name = "Casa") =>
        await Call<AuthResponse>(HttpMethod.Post, "api/tenants", await Login(Ana, AnaPassword), new CreateTenantRequest(name));

    public Task<HttpResponseMessage> SendSync(AuthResponse session, DateTime? lastSyncAt, SyncChanges? changes = null) =>
        Send(HttpMethod.Post, "api/sync", session,
            new SyncRequest(session.TenantId ?? Guid.Empty, Guid.NewGuid(), lastSyncAt, changes ?? new SyncChanges()));

    public async Task<SyncResponse> Sync(AuthResponse session, DateTime? lastSyncAt, SyncChanges? changes = null)
    {
        var response = await SendSync(session, lastSyncAt, changes);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<SyncResponse>())!;
    }

    public static PayeeDto Payee(Guid id, AuthResponse session, string name, DateTime updatedAt, bool deleted = false) =>
        new(id, name, PayeeType.Business, null, null, null, true, false, session.TenantId!.Value, updatedAt, deleted, deleted ? updatedAt : null);

    public void Dispose()
    {
        Client.Dispose();
        _factory.Dispose();
        if (_ownsFolder) Directory.Delete(Folder, recursive: true);
    }
}
