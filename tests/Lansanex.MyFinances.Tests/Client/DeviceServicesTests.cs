/*
 * Exercises three client services against real storage and a real API host: the per-process secure
 * store, the attachment upload queue and the Skia image processor. The secure-store test writes a
 * value, reads it back and then searches the settings file for it. The upload test signs in a
 * Device and saves one attachment with two files. It tells the server about only one of them
 * through a second session, runs the queue, and checks which file got an UploadedAt stamp. The
 * image test builds a PNG in memory and checks both the size and the format of the result.
 */
using System.Security.Cryptography;
using System.Text;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Services.Attachments;
using Lansanex.MyFinances.Tests.Api;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using static Lansanex.MyFinances.Tests.Api.ApiHost;

namespace Lansanex.MyFinances.Tests.Client;

/// <summary>Secure storage, the attachment upload queue and the image processor of the client.</summary>
[Collection(nameof(Device))]
public sealed class DeviceServicesTests
{
    [Fact]
    public async Task A_secure_value_reads_back_and_is_not_stored_in_plain_text()
    {
        const string secret = "refresh-token-de-prueba";
        await AppSecureStorage.SetAsync("test.secret", secret);

        Assert.Equal(secret, await AppSecureStorage.GetAsync("test.secret"));
        var stored = await File.ReadAllTextAsync(Path.Combine(AppDataPaths.SettingsDirectory, "securestorage.json"));
        Assert.DoesNotContain(secret, stored);
        // The file must not hold the value in Base64 either, so a plain encoding of the secret
        // would fail this test just as plain text would.
        Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes(secret)), stored);
        // Removing the key also clears it from the secure store that the whole process shares, so
        // later tests start without it.
        Assert.True(AppSecureStorage.Remove("test.secret"));
    }

    [Fact]
    public async Task The_upload_queue_marks_a_file_uploaded_only_when_the_server_answers_204_and_it_downloads_again()
    {
        using var api = new ApiHost();
        using var device = await Device.SignedIn(api);
        var content = "%PDF-1.4 ticket"u8.ToArray();
        var attachment = new Attachment { Id = Guid.NewGuid(), CapturedAt = DateTime.UtcNow, CreatedByUserId = device.Auth.UserId!.Value };
        // Every file built here has the same content, so all of them share one size and one
        // lowercase hex SHA-256; only Id, Order and FileName differ.
        AttachmentFile File(int order) => new()
        {
            Id = Guid.NewGuid(), AttachmentId = attachment.Id, Order = order, FileName = $"ticket{order}.pdf", ContentType = "application/pdf",
            SizeBytes = content.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(content)),
        };
        var (known, unknown) = (File(1), File(2));
        await device.Save(attachment, known, unknown);
        // The bytes go into the device's file cache before the queue runs, so the queue has
        // content to send for both files.
        foreach (var file in new[] { known, unknown })
            await AttachmentFileCache.WriteContentAsync(device.TenantId, file.Id, content, default);
        // The server learns only the first file (so the second one's upload gets a 404).
        var other = await api.Login(Ana, AnaPassword);
        // The second login acts as another device, sending the attachment and only the first file
        // through api/sync.
        await api.Sync(other, null, new SyncChanges(Attachments: [SyncMappers.ToDto(attachment)], AttachmentFiles: [SyncMappers.ToDto(known)]));

        await device.Uploads.RunAsync();

        // UploadedAt is read back per file id; null means the queue did not mark that file as
        // uploaded.
        var uploaded = await device.Db(db => db.AttachmentFiles.ToDictionaryAsync(f => f.Id, f => f.UploadedAt));
        Assert.NotNull(uploaded[known.Id]);
        Assert.Null(uploaded[unknown.Id]);

        // Once uploaded, a device without the content downloads it.
        System.IO.File.Delete(AttachmentFileCache.ContentPath(device.TenantId, known.Id));
        // The in-memory entity was saved before the queue ran and has no stamp, so the stamp read
        // from the database is copied onto it before asking the cache for its content.
        known.UploadedAt = uploaded[known.Id];
        Assert.Equal(content, await System.IO.File.ReadAllBytesAsync((await device.Files.GetContentPathAsync(known))!));
    }

    [Fact]
    public async Task The_image_processor_scales_a_png_to_the_size_asked_and_refuses_what_is_no_image()
    {
        using var bitmap = new SKBitmap(400, 200);
        bitmap.Erase(SKColors.Teal);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var processor = new SkiaImageProcessor();

        // A 400×200 image asked to fit 100×80 is scaled by 0.25, to 100×50, so the 2:1 aspect
        // ratio is kept instead of stretching it to fill the box.
        var image = await processor.ProcessAsync(png.ToArray(), 100, 80);

        Assert.Equal((100, 50), (image.Width, image.Height));
        // The result is decoded again, so the test checks the real encoded format and size, not
        // only the values the processor reports.
        using var codec = SKCodec.Create(new MemoryStream(image.Content));
        Assert.Equal((SKEncodedImageFormat.Jpeg, 100, 50), (codec.EncodedFormat, codec.Info.Width, codec.Info.Height));
        // Bytes that are not an image are refused with NotSupportedException, not returned as an
        // empty or broken image.
        await Assert.ThrowsAsync<NotSupportedException>(() => processor.ProcessAsync("no es una imagen"u8.ToArray(), 100, 80));
    }
}
