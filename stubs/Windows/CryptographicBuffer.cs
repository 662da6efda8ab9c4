// Stand-in for the WinRT Windows.Security.Cryptography.CryptographicBuffer and BinaryStringEncoding:
// conversions between strings, base64 and buffers.
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography;

public enum BinaryStringEncoding
{
    Utf8,
    Utf16LE,
    Utf16BE,
}

public static class CryptographicBuffer
{
    public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        => new ByteBuffer(EncodingOf(encoding).GetBytes(value));

    /// <summary>
    /// Only a ByteBuffer is read here; WinRT accepts any IBuffer.
    /// </summary>
    public static string ConvertBinaryToString(BinaryStringEncoding encoding, IBuffer buffer)
        => EncodingOf(encoding).GetString(((ByteBuffer)buffer).Bytes);

    public static string EncodeToBase64String(IBuffer buffer) => Convert.ToBase64String(((ByteBuffer)buffer).Bytes);

    public static IBuffer DecodeFromBase64String(string value) => new ByteBuffer(Convert.FromBase64String(value));

    private static Encoding EncodingOf(BinaryStringEncoding encoding) => encoding switch
    {
        BinaryStringEncoding.Utf16LE => Encoding.Unicode,
        BinaryStringEncoding.Utf16BE => Encoding.BigEndianUnicode,
        _ => Encoding.UTF8,
    };
}
