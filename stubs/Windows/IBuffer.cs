// Stand-in for the WinRT Windows.Storage.Streams.IBuffer: a block of bytes.
namespace Windows.Storage.Streams;

public interface IBuffer
{
    uint Length { get; }
}

/// <summary>The one buffer this stand-in hands out: an array of bytes.</summary>
internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes { get; } = bytes;

    public uint Length => (uint)Bytes.Length;
}
