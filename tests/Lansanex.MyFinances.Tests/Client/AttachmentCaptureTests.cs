using Bunit;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Infrastructure.Data;
using Lansanex.MyFinances.Maui.Services.Attachments;
using Lansanex.MyFinances.Maui.Shared.Attachments;
using Lansanex.MyFinances.Tests.Api;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using SkiaSharp;

namespace Lansanex.MyFinances.Tests.Client;

/// <summary>Issues 9 and 25: AttachmentCaptureService and PurchaseAttachmentsEditor as PurchaseAttachments calls them.</summary>
[Collection(nameof(Device))]
public sealed class AttachmentCaptureTests
{
    /// <summary>
    /// A solid-colour JPEG, even when the file name says .png. At 3000×1500 it is larger than the
    /// capture keeps; at 400×300 it is not scaled.
    /// </summary>
    private static byte[] Photo(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Orange);
        using var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 95);
        return jpeg.ToArray();
    }

    /// <summary>
    /// Runs the services on the device's database over one shared UnitOfWork; the 0 only fills Db's
    /// result.
    /// </summary>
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
            // Deferred: the files are held in the editor until SaveAsync gives them a purchase id.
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
            // Saving also writes the scaled bytes to the device's file cache, under the file id.
            Assert.True(File.Exists(AttachmentFileCache.ContentPath(device.TenantId, photo.Id)));
        });
    }

    [Fact]
    public async Task A_save_that_failed_on_the_second_new_attachment_stores_each_once_when_saved_again()
    {
        using var api = new ApiHost();
        using var device = await Device.SignedIn(api);
        await Capture(device, async (attachments, capture, uow) =>
        {
            var editor = new PurchaseAttachmentsEditor(attachments, capture, null!) { Deferred = true };
            await editor.AddAsync(await editor.PrepareAsync([new("a.pdf", "%PDF a"u8.ToArray())]));
            // Kept so the test knows the id of the second file and can block its copy.
            var second = await editor.PrepareAsync([new("b.pdf", "%PDF b"u8.ToArray())]);
            await editor.AddAsync(second);
            var purchase = await new PurchaseService(uow).CreateAsync(new() { Date = DateTime.Today, TotalAmount = 1m, Items = [new() { Description = "x", Amount = 1m }] });

            // A folder where the second file's copy is written makes that write fail, as a full disk would.
            var blocked = Directory.CreateDirectory(AttachmentFileCache.ContentPath(device.TenantId, second.Files[0].Id) + ".tmp");
            // The first attachment is stored before the failure. The retry must not store it
            // again.
            await Assert.ThrowsAnyAsync<UnauthorizedAccessException>(() => editor.SaveAsync(purchase.Id));
            blocked.Delete();
            await editor.SaveAsync(purchase.Id);
            // One file per attachment. The names are sorted, so the order they were stored in
            // doesn't matter.
            Assert.Equal(["a.pdf", "b.pdf"], (await attachments.GetForPurchaseAsync(purchase.Id)).Select(a => a.Files.Single().FileName).Order());
        });
    }

    [Fact]
    public async Task Purchase_attachments_loaded_after_the_first_render_get_their_thumbnails()
    {
        using var api = new ApiHost();
        using var device = await Device.SignedIn(api);
        await Capture(device, async (attachments, capture, uow) =>
        {
            var purchase = await new PurchaseService(uow).CreateAsync(new() { Date = DateTime.Today, TotalAmount = 1m, Items = [new() { Description = "x", Amount = 1m }] });
            await capture.SaveAsync(await capture.PrepareAsync([new("ticket.jpg", Photo(400, 300))]), purchase.Id);
            await using var ctx = new BunitContext();
            // Loose mode gives default answers to the components' JS calls instead of failing on
            // them.
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            ctx.Services.AddMudServices();
            ctx.Services.AddSingleton(attachments).AddSingleton(capture).AddSingleton(device.Files).AddSingleton<AttachmentSourcePicker>();

            // The purchase arrives after the first render, as when its load ends later.
            var cut = ctx.Render<PurchaseAttachments>(p => p.Add(x => x.Deferred, true));
            // The thumbnail must follow this later parameter change, not only the first render.
            cut.Render(p => p.Add(x => x.PurchaseId, purchase.Id));
            // Retries until the asynchronous load has rendered the thumbnail.
            cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".att-thumb img")));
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
            // One byte over 10 MB (10 × 1024 × 1024 = 10,485,760). It starts with %PDF, so only
            // its size is refused.
            var big = new byte[10 * 1024 * 1024 + 1];
            "%PDF"u8.CopyTo(big);
            var tooBig = await Assert.ThrowsAsync<InvalidOperationException>(() => capture.PrepareAsync([new("grande.pdf", big)]));
            Assert.Equal("\"grande.pdf\" supera los 10 MB.", tooBig.Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                capture.PrepareAsync(Enumerable.Range(0, 11).Select(i => new AttachmentInput($"{i}.pdf", "%PDF"u8.ToArray())).ToList()));
        });
    }
}
