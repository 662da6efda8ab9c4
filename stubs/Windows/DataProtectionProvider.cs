// Stand-in for the WinRT Windows.Security.Cryptography.DataProtection.DataProtectionProvider (DPAPI).
// Protection is handed on to Microsoft.AspNetCore.DataProtection, whose keys are kept in the app's
// settings folder (%LocalAppData%/Lansanex/com.lansanex.myfinances/Settings/keys, as AppDataPaths
// names it), so protected values are never stored in plain text.
using Microsoft.AspNetCore.DataProtection;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography.DataProtection;

public sealed class DataProtectionProvider
{
    /// <summary>One protector per process; the key folder is read when it is first used.</summary>
    private static readonly Lazy<IDataProtector> Protector = new(() =>
        Microsoft.AspNetCore.DataProtection.DataProtectionProvider.Create(
                new DirectoryInfo(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Lansanex", "com.lansanex.myfinances", "Settings", "keys")))
            .CreateProtector("Windows.Security.Cryptography.DataProtection"));

    /// <summary>For unprotecting: the blob itself says how it was protected.</summary>
    public DataProtectionProvider()
    {
    }

    /// <summary>For protecting, for the principal the descriptor names (here always the current user).</summary>
    public DataProtectionProvider(string protectionDescriptor)
    {
    }

    public Task<IBuffer> ProtectAsync(IBuffer data)
        => Task.FromResult<IBuffer>(new ByteBuffer(Protector.Value.Protect(((ByteBuffer)data).Bytes)));

    public Task<IBuffer> UnprotectAsync(IBuffer data)
        => Task.FromResult<IBuffer>(new ByteBuffer(Protector.Value.Unprotect(((ByteBuffer)data).Bytes)));
}
