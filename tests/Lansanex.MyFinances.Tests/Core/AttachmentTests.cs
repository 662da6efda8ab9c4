/*
 * Checks that attachments are stored with their files, listed per purchase or in an unlinked
 * inbox, refused on a bad type, size, hash or count, and found again by content hash as
 * duplicates. Each test builds a fresh Books space. The File helper computes the hash the service
 * compares, so equal bytes give equal hashes whatever the name or id. PurchaseTests reuses File
 * and Pdf to attach a ticket.
 */
using System.Security.Cryptography;
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;

namespace Lansanex.MyFinances.Tests.Core;

/// <summary>Issue 9: AttachmentService as AttachmentCaptureService, PurchaseAttachments and InboxPickerDialog call it.</summary>
public class AttachmentTests
{
    /// <summary>
    /// Public so PurchaseTests can attach the same bytes; the two arrays hold different bytes, so
    /// their hashes differ.
    /// </summary>
    public static readonly byte[] Pdf = "%PDF-1.4 ticket"u8.ToArray();
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];

    /// <summary>A file as AttachmentCaptureService.SaveAsync hands it over: SHA-256 of the stored bytes, lowercase hex.</summary>
    public static NewAttachmentFile File(string name, byte[] content, string type = AttachmentRules.Pdf, long? size = null) =>
        new(Guid.NewGuid(), name, type, size ?? content.Length, Convert.ToHexStringLower(SHA256.HashData(content)));

    /// <summary>
    /// A minimal purchase whose one item equals its total of 10, enough to hang attachments on.
    /// </summary>
    private static async Task<Purchase> PurchaseAsync(Books b) =>
        await b.Purchases.CreateAsync(new Purchase { Date = new DateTime(2026, 3, 10), TotalAmount = 10m, Items = [new PurchaseItem { Description = "x", Amount = 10m }] });

    [Fact]
    public async Task Files_saved_on_a_purchase_come_back_in_order_and_the_same_bytes_are_found_as_a_duplicate()
    {
        using var b = new Books();
        var purchase = await PurchaseAsync(b);
        // The padded notes are expected back trimmed, and the files are expected in the order
        // given, JPEG first.
        var attachment = await b.Attachments.CreateAsync(purchase.Id, "  ticket  ", b.UserId,
            [File("foto.jpg", Jpeg, AttachmentRules.Jpeg), File("factura.pdf", Pdf)]);
        // Clearing tracked entities makes the reads below come from the store rather than from the
        // instances just created.
        b.Uow.ClearChangeTracker();

        var listed = (await b.Attachments.GetForPurchaseAsync(purchase.Id)).Single();
        Assert.Equal("ticket", listed.Notes);
        Assert.Equal(["foto.jpg", "factura.pdf"], listed.Files.Select(f => f.FileName));
        // A different name with the same bytes gives the same hash, so the lookup reports the
        // stored attachment and its purchase; another user's id or other bytes find nothing.
        var again = File("otra.pdf", Pdf).Sha256;
        Assert.Equal(new DuplicateAttachment(attachment.Id, purchase.Id), await b.Attachments.FindDuplicateAsync([again], b.UserId));
        Assert.Null(await b.Attachments.FindDuplicateAsync([again], Guid.NewGuid()));
        Assert.Null(await b.Attachments.FindDuplicateAsync([File("x.pdf", "%PDF other"u8.ToArray()).Sha256], b.UserId));
    }

    [Fact]
    public async Task Type_size_hash_and_count_are_refused_before_anything_is_saved()
    {
        using var b = new Books();
        // One rejected case per entry: a type outside the rules, one byte over the size limit, an
        // uppercase hash where lowercase hex is expected, one file over the count limit, and no
        // files at all.
        NewAttachmentFile[][] refused =
        [
            [File("a.gif", Jpeg, "image/gif")],
            [File("big.pdf", Pdf, size: AttachmentRules.MaxFileBytes + 1)],
            [File("a.pdf", Pdf) with { Sha256 = File("a.pdf", Pdf).Sha256.ToUpperInvariant() }],
            [.. Enumerable.Range(0, AttachmentRules.MaxFilesPerAttachment + 1).Select(i => File($"{i}.pdf", Pdf))],
            [],
        ];
        foreach (var files in refused)
            await Assert.ThrowsAsync<InvalidOperationException>(() => b.Attachments.CreateAsync(null, null, b.UserId, files));
        // None of the rejected calls left a row behind.
        Assert.Empty(await b.Attachments.GetInboxAsync(b.UserId));

        // The limits are inclusive and the type is matched regardless of case: an uppercase type
        // at exactly MaxFileBytes is accepted, and a null purchase id places the attachment in the
        // inbox.
        await b.Attachments.CreateAsync(null, null, b.UserId, [File("max.PDF", Pdf, "APPLICATION/PDF", AttachmentRules.MaxFileBytes)]);
        Assert.Single(await b.Attachments.GetInboxAsync(b.UserId));
    }

    [Fact]
    public async Task The_inbox_holds_unlinked_attachments_until_linked_and_pages_go_one_by_one_but_never_the_last()
    {
        using var b = new Books();
        var purchase = await PurchaseAsync(b);
        var attachment = await b.Attachments.CreateAsync(null, null, b.UserId, [File("1.pdf", Pdf), File("2.jpg", Jpeg, AttachmentRules.Jpeg)]);

        // Linking takes the attachment out of the inbox; unlinking takes it off the purchase and,
        // as checked below, puts it back in the inbox.
        await b.Attachments.LinkAsync(attachment.Id, purchase.Id);
        Assert.Empty(await b.Attachments.GetInboxAsync(b.UserId));
        await b.Attachments.UnlinkAsync(attachment.Id);
        Assert.Empty(await b.Attachments.GetForPurchaseAsync(purchase.Id));

        // The first file can be removed, but removing the one left throws, so an attachment keeps
        // at least one file.
        await b.Attachments.RemoveFileAsync(attachment.Files[0].Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Attachments.RemoveFileAsync(attachment.Files[1].Id));
        Assert.Equal(["2.jpg"], (await b.Attachments.GetInboxAsync(b.UserId)).Single().Files.Select(f => f.FileName));

        await b.Attachments.DeleteAsync(attachment.Id);
        Assert.Empty(await b.Attachments.GetInboxAsync(b.UserId));
        // After deletion the hash no longer counts as a duplicate; the default Pdf type on this
        // File call does not matter because only the bytes feed the hash.
        Assert.Null(await b.Attachments.FindDuplicateAsync([File("2.jpg", Jpeg).Sha256], b.UserId));
    }
}
