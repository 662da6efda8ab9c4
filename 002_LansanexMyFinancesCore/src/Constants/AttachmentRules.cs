/*
 * Limits for attachment uploads by size, file count and content type, and a check for 64-character
 * lowercase hex strings.
 */
namespace Lansanex.MyFinances.Core.Constants;

public static class AttachmentRules
{
    public const long MaxFileBytes = 10 * 1024 * 1024;
    public const int MaxFilesPerAttachment = 10;
    /// <summary>
    /// A 10 MiB file plus 2 MiB headroom gives 12,582,912 bytes per request.
    /// </summary>
    public const long MaxUploadRequestBytes = MaxFileBytes + 2 * 1024 * 1024;

    public const string Jpeg = "image/jpeg";
    public const string Png = "image/png";
    public const string Pdf = "application/pdf";

    public static readonly IReadOnlySet<string> AllowedContentTypes = new HashSet<string>(
        new[] { Jpeg, Png, Pdf }, StringComparer.OrdinalIgnoreCase);

    public static bool IsAllowedContentType(string? contentType)
        => contentType != null && AllowedContentTypes.Contains(contentType);

    public static bool IsValidSha256(string? value)
        => value is { Length: 64 } && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
