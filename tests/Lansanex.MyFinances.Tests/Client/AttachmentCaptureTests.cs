using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Infrastructure.Data;
using Lansanex.MyFinances.Maui.Services.Attachments;
using Lansanex.MyFinances.Tests.Api;
using SkiaSharp;

namespace Lansanex.MyFinances.Tests.Client;

/// <summary>Issue 9: AttachmentCaptureService and PurchaseAttachmentsEditor as PurchaseAttachments calls them.</summary>
[Collection(nameof(Device))]
public sealed class AttachmentCaptureTests
{
    private static byte[] Photo(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Orange);
        using var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 95);
        return jpeg.ToArray();
    }

    private static Task Capture(Device device, Func<AttachmentService, AttachmentCaptureService, UnitOfWork, Task> work) =>
        device.Db(async db =>
        {
            var uow = new UnitOfWork(db);
            var attachments = new AttachmentService(uow);
            await work(attachments, new AttachmentCaptureService(attachments, new SkiaImageProcessor(), device.Auth), uow);
            return 0;
        });

    [Fact]
    public async Task A_photo_is_scaled_a_pdf_kept_and_the_same_photo_again_is_a_duplicate()
    {
        using var api = new ApiHost();
        using var device = await Device.SignedIn(api);
        var pdf = "%PDF-1.4 factura"u8.ToArray();
        await Capture(device, async (attachments, capture, uow) =>
        {
            var editor = new PurchaseAttachmentsEditor(attachments, capture, null!) { Deferred = true };
            var prepared = await editor.PrepareAsync([new("ticket.png", Photo(3000, 1500)), new("factura.pdf", pdf)]);
            await editor.AddAsync(prepared);

            var (photo, kept) = (prepared.Files[0], prepared.Files[1]);
            Assert.Equal(("ticket.jpg", "image/jpeg"), (photo.FileName, photo.ContentType));
            using (var codec = SKCodec.Create(new MemoryStream(photo.Content)))
                Assert.Equal((2000, 1000), (codec.Info.Width, codec.Info.Height));
            Assert.NotNull(photo.Thumbnail);
            Assert.Equal(("application/pdf", pdf), (kept.ContentType, kept.Content));
            Assert.Null(prepared.Duplicate);
            // Not saved yet: a repeat among the new ones is flagged with an empty attachment id.
            Assert.Equal(Guid.Empty, (await editor.PrepareAsync([new("otra.pdf", pdf)])).Duplicate?.AttachmentId);

            var purchase = await new PurchaseService(uow).CreateAsync(new() { Date = DateTime.Today, TotalAmount = 1m, Items = [new() { Description = "x", Amount = 1m }] });
            await editor.SaveAsync(purchase.Id);
            Assert.Equal(2, (await attachments.GetForPurchaseAsync(purchase.Id)).Single().Files.Count);
            // Stored: the same photo picked again is found by the SHA-256 of its scaled bytes.
            var again = await capture.PrepareAsync([new("ticket.png", Photo(3000, 1500))]);
            Assert.Equal(purchase.Id, again.Duplicate?.PurchaseId);
            Assert.True(File.Exists(AttachmentFileCache.ContentPath(device.TenantId, photo.Id)));
        });
    }

    [Fact]
    public async Task What_is_no_image_a_pdf_over_10_mb_and_more_than_10_files_are_refused()
    {
        using var api = new ApiHost();
        using var device = await Device.SignedIn(api);
        await Capture(device, async (_, capture, _) =>
        {
            var notImage = await Assert.ThrowsAsync<InvalidOperationException>(() => capture.PrepareAsync([new("notas.txt", "hola"u8.ToArray())]));
            Assert.StartsWith("\"notas.txt\" no es una imagen o PDF", notImage.Message);
            var big = new byte[10 * 1024 * 1024 + 1];
            "%PDF"u8.CopyTo(big);
            var tooBig = await Assert.ThrowsAsync<InvalidOperationException>(() => capture.PrepareAsync([new("grande.pdf", big)]));
            Assert.Equal("\"grande.pdf\" supera los 10 MB.", tooBig.Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                capture.PrepareAsync(Enumerable.Range(0, 11).Select(i => new AttachmentInput($"{i}.pdf", "%PDF"u8.ToArray())).ToList()));
        });
    }
}
