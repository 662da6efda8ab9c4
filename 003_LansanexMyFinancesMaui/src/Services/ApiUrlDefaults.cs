namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// API base URL the app talks to (host-neutral, without MAUI references).
/// </summary>
internal static class ApiUrlDefaults {
    /// <summary>
    /// The trailing slash matters: relative paths are appended to it, and without the slash the
    /// last segment would be replaced.
    /// </summary>
    public static string Compute()
        => "https://api.app.example/";

    /// <summary>Site that distributes the desktop (downloads). Mobile stores can't take the user
    /// to a desktop package, so the Upgrade screen links here.</summary>
    public static string ComputeDownloadPageUrl()
        => "https://app.example/download";
}
