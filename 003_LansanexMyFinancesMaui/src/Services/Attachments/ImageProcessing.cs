/*
 * Holds fixed side-length and quality settings for full-size images and thumbnails.
 */
namespace Lansanex.MyFinances.Maui.Services.Attachments;

public static class ImageProcessing
{
    public const int MaxSide = 2000;
    public const int JpegQuality = 85;
    public const int ThumbnailSide = 256;
    public const int ThumbnailQuality = 75;
}
