using System.Text.Json;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Session storage: values are protected with DPAPI (current user) before being written to disk
/// —with no key management written by us— in the settings folder (<see cref="AppDataPaths"/>).
/// They are NEVER stored in plain text.
/// </summary>
public static class AppSecureStorage {
    private static readonly string FilePath = Path.Combine(AppDataPaths.SettingsDirectory, "securestorage.json");
    /// <summary>
    /// Lock: <see cref="SetAsync"/> and <see cref="Remove"/> read the file, change the dictionary and
    /// write it back whole; two operations in flight at once would lose keys.
    /// </summary>
    private static readonly Lock SyncLock = new();

    /// <summary>
    /// The stored value is read under the lock, but decrypting happens outside it so slow work does
    /// not block writers.
    /// </summary>
    public static async Task<string?> GetAsync(string key) {
        string encrypted;
        lock (SyncLock) {
            if (!Load().TryGetValue(key, out encrypted!)) return null;
        }
        try {
            var buffer = CryptographicBuffer.DecodeFromBase64String(encrypted);
            // No descriptor is needed to unprotect; the blob itself records who may open it.
            var provider = new DataProtectionProvider(); // for unprotecting
            var plainBuffer = await provider.UnprotectAsync(buffer);
            return CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, plainBuffer);
        } catch {
            // Any failure, whether bad base64 or a blob from another Windows user, reads as a
            // missing value.
            return null; // unreadable/corrupt value: the user logs in again
        }
    }

    public static async Task SetAsync(string key, string value) {
        // Encrypting runs before taking the lock, because a lock cannot be held across an await.
        var provider = new DataProtectionProvider("LOCAL=user");
        var buffer = CryptographicBuffer.ConvertStringToBinary(value, BinaryStringEncoding.Utf8);
        var encryptedBuffer = await provider.ProtectAsync(buffer);
        var encrypted = CryptographicBuffer.EncodeToBase64String(encryptedBuffer);
        lock (SyncLock) {
            // The file is reloaded inside the lock, so a write made by another call since the last
            // read is kept.
            var dict = Load();
            dict[key] = encrypted;
            Save(dict);
        }
    }

    public static bool Remove(string key) {
        lock (SyncLock) {
            var dict = Load();
            var removed = dict.Remove(key);
            // The file is left untouched when the key was not present.
            if (removed) Save(dict);
            return removed;
        }
    }

    /// <summary>
    /// A corrupt file reads as empty, and the next save overwrites it, losing every stored session
    /// value.
    /// </summary>
    private static Dictionary<string, string> Load() {
        try {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        } catch {
            // Corrupt file: start over.
        }
        return new();
    }

    private static void Save(Dictionary<string, string> dict)
        => File.WriteAllText(FilePath, JsonSerializer.Serialize(dict));
}
