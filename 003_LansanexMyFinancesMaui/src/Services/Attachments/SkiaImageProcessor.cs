using SkiaSharp;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// <see cref="IImageProcessor"/> with SkiaSharp: decodes JPEG or PNG, shrinks the longer side to
/// maxSide (never enlarges) and encodes JPEG on a white background (JPEG has no transparency).
/// </summary>
public sealed class SkiaImageProcessor : IImageProcessor
{
    public Task<ProcessedImage> ProcessAsync(byte[] input, int maxSide, int jpegQuality, CancellationToken ct = default)
    {
        // SKCodec.Create answers null for bytes it can't read (SKBitmap.Decode would throw ArgumentNullException).
        using var encoded = SKData.CreateCopy(input);
        using var codec = SKCodec.Create(encoded);
        using var source = (codec is null ? null : SKBitmap.Decode(codec))
            ?? throw new NotSupportedException("El formato del archivo no se reconoce como imagen.");

        var scale = Math.Min(1.0, (double)maxSide / Math.Max(source.Width, source.Height));
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));

        using var target = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(target))
        using (var image = SKImage.FromBitmap(source))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawImage(image, new SKRect(0, 0, width, height), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        using var data = target.Encode(SKEncodedImageFormat.Jpeg, jpegQuality);
        return Task.FromResult(new ProcessedImage(data.ToArray(), width, height));
    }
}
