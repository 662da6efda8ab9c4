using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Services.Attachments;

namespace Lansanex.MyFinances.Maui.Shared.Attachments;

/// <summary>
/// Opens the receipt intake once per pending share version, retrying whenever a share arrives, auth
/// changes or the location changes.
/// </summary>
public class IncomingShareWatcher : ComponentBase, IDisposable
{
    [Inject] private NavigationFlowService Flow { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IAuthService Auth { get; set; } = default!;

    // Share versions already honored in this session: back navigation
    // and stray re-renders must not reopen an intake that was left.
    private int? _openedFor;

    protected override void OnInitialized()
    {
        // These subscriptions hold this component from static and service events, so Dispose must
        // remove all three.
        IncomingShares.Arrived += OnChanged;
        Auth.AuthStateChanged += OnAuthChanged;
        Nav.LocationChanged += OnLocationChanged;
        TryOpen();
    }

    public void Dispose()
    {
        IncomingShares.Arrived -= OnChanged;
        Auth.AuthStateChanged -= OnAuthChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }

    /// <summary>
    /// Events may fire off the renderer thread, so TryOpen is dispatched through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(TryOpen);
    private void OnAuthChanged(object? sender, EventArgs e) => OnChanged();
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => OnChanged();

    private void TryOpen()
    {
        if (_openedFor == IncomingShares.Version || !IncomingShares.HasPending)
        {
            return;
        }

        // Never over unauthenticated or tenant-less flows: the share
        // waits in place until the user is back inside the app.
        if (!Auth.IsAuthenticated || !Auth.TenantId.HasValue)
        {
            return;
        }

        // Screens classified as Outside are skipped; the share stays pending and the next
        // navigation tries again.
        if (NavigationHistory.Classify("/" + Nav.ToBaseRelativePath(Nav.Uri)) == ScreenLevel.Outside)
        {
            return;
        }

        // Marked before navigating, because the navigation raises LocationChanged, which calls
        // TryOpen again for the same version.
        _openedFor = IncomingShares.Version;
        Flow.EnterFromOutside($"/attachments?shared={IncomingShares.Version}");
    }
}
