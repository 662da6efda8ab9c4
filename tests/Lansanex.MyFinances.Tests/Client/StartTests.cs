/*
 * Covers the app's start: the AuthService session cycle (login, refresh, logout, a refresh that
 * times out), the forgot-password call, and whether MauiProgram's container can supply every
 * service the components inject. The session tests use an ApiHost that each test instance creates
 * and disposes. The container test adds host stubs for the platform services and runs the MAUI
 * initializers. It then resolves each [Inject] property type found by reflection, from a scope.
 */
using System.Reflection;
using Lansanex.MyFinances.Host.Stub;
using Lansanex.MyFinances.Maui;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Tests.Api;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using static Lansanex.MyFinances.Tests.Api.ApiHost;

namespace Lansanex.MyFinances.Tests.Client;

/// <summary>The app's start: the session through AuthService, and MauiProgram's container.</summary>
[Collection(nameof(Device))]
public sealed class StartTests : IDisposable
{
    private readonly ApiHost _api = new();

    public void Dispose() => _api.Dispose();

    [Fact]
    public async Task AuthService_logs_in_refreshes_and_logs_out()
    {
        // This device is not signed in, so the test starts from no session at all.
        using var device = new Device(_api);

        var wrong = await device.Auth.LoginAsync(Ana, "equivocada");
        Assert.False(wrong.Success);
        // A refused login must come with an error message, not only with Success set to false.
        Assert.False(string.IsNullOrEmpty(wrong.Error));

        Assert.True((await device.Auth.LoginAsync(Ana, AnaPassword)).Success);
        Assert.NotNull(device.Auth.UserId);
        // Ana belongs to no space here, so the login succeeds but gives no tenant.
        Assert.Null(device.Auth.TenantId); // a user without a space goes to /no-space
        var first = await device.Auth.GetValidAccessTokenAsync();

        Assert.True(await device.Auth.RefreshTokenAsync());
        // The refresh replaces the access token, so the token read after it differs from the one
        // read before.
        Assert.NotEqual(first, await device.Auth.GetValidAccessTokenAsync());

        await device.Auth.LogoutAsync();
        Assert.Null(device.Auth.UserId);
        Assert.False(await device.Auth.HasStoredSessionAsync());
        // After logout no stored session is left, so a refresh has nothing to use and fails.
        Assert.False(await device.Auth.RefreshTokenAsync());
    }

    [Fact]
    public async Task A_refresh_that_times_out_fails_and_keeps_the_session()
    {
        using var device = await Device.SignedIn(_api);
        // This second AuthService reads the same per-process secure storage that holds the
        // device's session, but its HttpClient never gets an answer and gives up after 200 ms.
        var auth = new AuthService(new ApiClient(new HttpClient(new Unanswered())
            { BaseAddress = _api.Client.BaseAddress, Timeout = TimeSpan.FromMilliseconds(200) }), null!);

        Assert.False(await auth.RefreshTokenAsync());
        // The timed-out refresh reports failure but keeps the stored session, so a slow network
        // does not sign the user out.
        Assert.True(await auth.HasStoredSessionAsync());
    }

    [Fact]
    public async Task Forgot_password_posted_as_the_page_does_mails_only_a_known_address()
    {
        var api = new ApiClient(_api.Client);
        // One known address and one unknown address are posted. Exactly one mail file appears in
        // the host's mail folder, and it is addressed to Ana.
        foreach (var email in new[] { Ana, "nadie@example.com" })
            await api.PostAnonymousAsync("api/auth/forgot-password", new { Email = email });

        var mail = Assert.Single(Directory.GetFiles(Path.Combine(_api.Folder, "mail")));
        Assert.Contains($"To: {Ana}", File.ReadAllText(mail));
    }

    [Fact]
    public void MauiProgram_resolves_every_service_a_component_injects()
    {
        // The app's own service registrations are used as they stand. Only platform services are
        // added on top, so any missing app registration makes the check fail.
        var services = MauiProgram.CreateMauiAppBuilder().Services;
        // What the platform provides: the device (as stubs/Host plays it) and the WebView's navigation and JS.
        services.AddSingleton<IDeviceInfo, HostDeviceInfo>();
        services.AddSingleton<IConnectivity, HostConnectivity>();
        services.AddSingleton<IAppInfo, HostAppInfo>();
        services.AddScoped<NavigationManager, Navigation>();
        services.AddScoped<IJSRuntime, NoJs>();
        using var provider = services.BuildServiceProvider();
        // The MAUI initializers run before anything is resolved, as they would at app start.
        foreach (var initializer in provider.GetServices<IMauiInitializeService>())
            initializer.Initialize(provider);
        using var scope = provider.CreateScope();

        // Every concrete component type in the app assembly is scanned, including non-public
        // [Inject] properties, and each injected type is collected once.
        var injected = typeof(MauiProgram).Assembly.GetTypes()
            .Where(t => typeof(IComponent).IsAssignableFrom(t) && !t.IsAbstract)
            .SelectMany(t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(p => p.GetCustomAttribute<InjectAttribute>() is not null)
            .Select(p => p.PropertyType)
            .Distinct()
            .ToList();

        Assert.NotEmpty(injected);
        // Each type is resolved from a scope, as a component's services would be, because
        // NavigationManager and IJSRuntime are registered as scoped.
        Assert.All(injected, type => Assert.NotNull(scope.ServiceProvider.GetService(type)));
    }

    /// <summary>A server that never answers.</summary>
    private sealed class Unanswered : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The delay ends only when HttpClient cancels the token at its timeout, so the request
            // always ends in cancellation.
            await Task.Delay(Timeout.Infinite, ct);
            throw new OperationCanceledException(ct);
        }
    }

    private sealed class Navigation : NavigationManager
    {
        /// <summary>
        /// NavigationManager needs its base and current URI set before use, so both point at the
        /// localhost root.
        /// </summary>
        public Navigation() => Initialize("http://localhost/", "http://localhost/");
        protected override void SetNavigationLockState(bool value) { }
    }

    private sealed class NoJs : IJSRuntime
    {
        /// <summary>
        /// Any JS call throws; the type exists only so that IJSRuntime can be resolved.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => throw new NotSupportedException();
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => throw new NotSupportedException();
    }
}
