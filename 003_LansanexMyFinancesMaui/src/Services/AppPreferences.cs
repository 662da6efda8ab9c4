using System.Text.Json;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Local app preferences, kept in a JSON file in the settings folder (<see cref="AppDataPaths"/>).
/// </summary>
public static class AppPreferences {
    /// <summary>
    /// The folder is created by AppDataPaths before this path is first used.
    /// </summary>
    private static readonly string FilePath = Path.Combine(AppDataPaths.SettingsDirectory, "preferences.json");
    /// <summary>
    /// Serializes access to the in-memory cache and the file.
    /// </summary>
    private static readonly Lock SyncLock = new();

    /// <summary>
    /// Read once when the class is first used; later changes made to the file outside this class
    /// are not seen.
    /// </summary>
    private static Dictionary<string, string> _cache = Load();

    private static Dictionary<string, string> Load() {
        try {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        } catch {
            // Corrupt file: start over with empty preferences.
        }
        return new();
    }

    private static void Save() {
        // The whole dictionary is rewritten on every change; called only while holding SyncLock.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_cache));
    }

    public static string Get(string key, string defaultValue) {
        lock (SyncLock) return _cache.TryGetValue(key, out var value) ? value : defaultValue;
    }

    public static bool Get(string key, bool defaultValue) {
        // Values that don't parse as a boolean fall back to the default, for example a key written
        // through the string overload.
        lock (SyncLock) return _cache.TryGetValue(key, out var raw) && bool.TryParse(raw, out var value) ? value : defaultValue;
    }

    public static void Set(string key, string value) {
        lock (SyncLock) { _cache[key] = value; Save(); }
    }

    public static void Set(string key, bool value) {
        lock (SyncLock) { _cache[key] = value.ToString(); Save(); }
    }

    public static void Remove(string key) {
        // The file is written only when the key was actually present.
        lock (SyncLock) { if (_cache.Remove(key)) Save(); }
    }
}
