namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Which of the per-user query filter's two branches a request sees.
/// Deliberately not a client query parameter anywhere — it's a server
/// decision, made in exactly one place: <c>CurrentReportScope</c>, after
/// the caller's identity and tenant membership have both been verified
/// server-side (<c>[Sharing]</c>).
/// </summary>
public enum ReportAccountScope
{
    /// <summary>Only <c>Account.CreatedByUserId == TenantContext.UserId</c> — this space's truly personal accounts, for a member who hasn't been granted read access to the space's full log.</summary>
    Mine,

    /// <summary>Only accounts the caller has any <c>AccountPermission</c> on, regardless of creator.</summary>
    AllAccessible,
}
