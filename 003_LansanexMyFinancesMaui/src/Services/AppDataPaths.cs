/*
 * Resolves the app's root, data and settings folders under the user's local application data and
 * creates each one when the class is first used, so later file reads and writes can assume the
 * folder exists.
 */
namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Application data/settings file paths:
/// %LocalAppData%\Lansanex\com.lansanex.myfinances\{Data,Settings}.
/// They're created if they don't exist.
/// </summary>
public static class AppDataPaths {
    private const string AppFolderName = "com.lansanex.myfinances";

    private static string EnsureCreated(string path) {
        Directory.CreateDirectory(path);
        return path;
    }

    public static readonly string RootDirectory = EnsureCreated(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lansanex", AppFolderName));

    /// <summary>
    /// Static initializers run in textual order, so RootDirectory must stay declared above these
    /// two.
    /// </summary>
    public static readonly string DataDirectory = EnsureCreated(Path.Combine(RootDirectory, "Data"));
    public static readonly string SettingsDirectory = EnsureCreated(Path.Combine(RootDirectory, "Settings"));
}
