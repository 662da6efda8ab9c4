/*
 * Declares the authentication contract: session state such as user, tenant, profile and
 * memberships, plus login, token refresh and access-token retrieval, logout, tenant switching,
 * invitation handling and profile updates. Subscribers can listen to AuthStateChanged to react
 * when that state changes.
 */
using Lansanex.MyFinances.Core.Contracts;

namespace Lansanex.MyFinances.Maui.Services;

public interface IAuthService
{
    bool IsAuthenticated { get; }
    /// <summary>
    /// UserId, TenantId and the profile strings are nullable, so callers must handle their absence
    /// even when other properties are set.
    /// </summary>
    Guid? UserId { get; }
    Guid? TenantId { get; }
    string? DisplayName { get; }
    string? Email { get; }
    string? TenantName { get; }
    bool HasPendingInvitations { get; }
    IReadOnlyList<MembershipInfo> Memberships { get; }

    event EventHandler? AuthStateChanged;

    /// <summary>
    /// The only synchronous operation here; every other action is awaited.
    /// </summary>
    void ClearPendingInvitationsFlag();
    Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default);
    Task<bool> RefreshTokenAsync(CancellationToken ct = default);
    Task<string?> GetValidAccessTokenAsync(CancellationToken ct = default);
    Task<Guid?> EnsureUserIdAsync(CancellationToken ct = default);
    Task<bool> HasStoredSessionAsync();
    Task LogoutAsync();
    Task SwitchTenantAsync(Guid tenantId, CancellationToken ct = default);
    Task<LoginResult> AcceptInvitationAsync(string token, CancellationToken ct = default);
    Task<IReadOnlyList<MembershipInfo>> GetMyTenantsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<PendingInvitationDto>> GetMyInvitationsAsync(CancellationToken ct = default);
    Task<LoginResult> AcceptInvitationByIdAsync(Guid invitationId, CancellationToken ct = default);
    Task<LoginResult> RejectInvitationByIdAsync(Guid invitationId, CancellationToken ct = default);
    Task ApplyAuthResponseAsync(AuthResponse body, CancellationToken ct = default);
    /// <summary>
    /// Profile operations return a success flag with an optional error message, not a LoginResult.
    /// </summary>
    Task<(bool Success, string? Error)> UpdateDisplayNameAsync(string displayName, CancellationToken ct = default);
    Task<(bool Success, string? Error)> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default);
}
