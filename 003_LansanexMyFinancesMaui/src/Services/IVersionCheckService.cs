/*
 * Exposes the current and optional latest version strings, an update-available flag, a Changed
 * event and CheckAsync.
 */
namespace Lansanex.MyFinances.Maui.Services;

public interface IVersionCheckService
{
    string CurrentVersion { get; }
    string? LatestVersion { get; }
    bool UpdateAvailable { get; }

    event EventHandler? Changed;

    Task CheckAsync(CancellationToken ct = default);
}
