/*
 * Compares the running app version with the latest version the server advertises for Windows or
 * Android. CurrentVersion is fixed at construction, and LatestVersion and UpdateAvailable keep
 * their defaults until CheckAsync succeeds. On other platforms, and on any failure, a check
 * changes nothing and raises no event.
 */
using System.Net.Http.Json;
using Lansanex.MyFinances.Core.Contracts;

namespace Lansanex.MyFinances.Maui.Services;

public sealed class VersionCheckService : IVersionCheckService
{
    private ApiClient _api;

    public VersionCheckService(ApiClient api)
    {
        _api = api;
        CurrentVersion = ResolveCurrentVersion();
    }

    public string CurrentVersion { get; }
    public string? LatestVersion { get; private set; }
    public bool UpdateAvailable { get; private set; }
    public event EventHandler? Changed;

    public async Task CheckAsync(CancellationToken ct = default)
    {
        var isWindows = DeviceInfo.Platform == DevicePlatform.WinUI;
        var isAndroid = DeviceInfo.Platform == DevicePlatform.Android;
        if (!isWindows && !isAndroid)
            return;

        try
        {
            var response = await _api.GetAnonymousAsync("api/version", ct);
            if (!response.IsSuccessStatusCode)
                return;

            var version = await response.Content.ReadFromJsonAsync<VersionResponse>(ct);
            // Only the entry for the current platform is used; a missing or blank value ends the
            // check without raising Changed.
            var latest = isWindows ? version?.Windows : version?.Android;
            if (string.IsNullOrWhiteSpace(latest))
                return;

            // Both strings drop any build suffix after '+' before parsing, so "1.4.2+abc" becomes
            // 1.4.2. An unparsable string throws here, and the catch absorbs it, leaving earlier
            // results untouched.
            var currentVer = ParseVersion(CurrentVersion);
            var latestVer = ParseVersion(latest);
            // On Android this property holds the Android version.
            LatestVersion = latest;
            UpdateAvailable = latestVer > currentVer;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // Swallowed silently — update check failure must not interrupt normal operation.
        }
    }

    private static string ResolveCurrentVersion()
    {
        // Platforms other than Windows use the MAUI version string directly.
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
            return AppInfo.Current.VersionString;

        try
        {
            var asm = typeof(VersionCheckService).Assembly;
            var dllPath = Path.Combine(AppContext.BaseDirectory, asm.GetName().Name + ".dll");
            if (File.Exists(dllPath))
            {
                var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath).FileVersion;
                if (!string.IsNullOrEmpty(version))
                    return version.EndsWith(".0") ? version[..^2] : version;
            }
        }
        catch
        {
            // Swallowed silently — fall through to the MAUI version string.
        }

        return AppInfo.Current.VersionString;
    }

    private static Version ParseVersion(string s) => Version.Parse(s.Split('+')[0]);
}
