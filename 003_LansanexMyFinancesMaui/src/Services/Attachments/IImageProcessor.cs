/*
 * Contract for asynchronously turning raw image bytes into a ProcessedImage, given a maximum side,
 * a JPEG quality and an optional cancellation token.
 */
namespace Lansanex.MyFinances.Maui.Services.Attachments;

public interface IImageProcessor
{
    Task<ProcessedImage> ProcessAsync(byte[] input, int maxSide, int jpegQuality, CancellationToken ct = default);
}
