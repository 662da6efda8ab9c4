namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// A prepared image: the encoded bytes and its pixel dimensions.
/// </summary>
public sealed record ProcessedImage(byte[] Content, int Width, int Height);
