/*
 * Checks purchases with their item rows and the transactions that pay them. It covers reading
 * back, payee category suggestions, edits that keep, add and soft-delete items by id, and how a
 * purchase's new date and payee reach its payments. BuyAsync creates a purchase, PayFromAsync pays
 * it with one debit line linked by PurchaseId, and EditAsync resends it the way an edit form does.
 * Each UpdateAsync returns a PaymentDateSync that says whether the payment date moved, or why it
 * was skipped.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;
using static Lansanex.MyFinances.Tests.Core.Books;

namespace Lansanex.MyFinances.Tests.Core;

/// <summary>Issue 9: PurchaseService with its payments, as PurchaseForm and PurchasePay call it.</summary>
public class PurchaseTests
{
    private static readonly DateTime Day = new(2026, 3, 10);

    /// <summary>
    /// TotalAmount is the sum of the items, and every item gets its own id up front so later edits
    /// can refer to it.
    /// </summary>
    private static async Task<Purchase> BuyAsync(Books b, Guid? payeeId, params (string Name, decimal Amount, Guid? Category)[] items)
    {
        var purchase = new Purchase
        {
            Description = "Super", Date = Day, TotalAmount = items.Sum(i => i.Amount), CurrencyId = Ars, PayeeId = payeeId, CreatedByUserId = b.UserId,
            Items = [.. items.Select(i => new PurchaseItem { Id = Guid.NewGuid(), Description = i.Name, Amount = i.Amount, CategoryId = i.Category })],
        };
        return await b.Purchases.CreateAsync(purchase);
    }

    /// <summary>
    /// Copies the purchase's date, payee and description onto a single debit for the whole total;
    /// later edits compare the purchase against these values.
    /// </summary>
    private static Task<Transaction> PayFromAsync(Books b, Purchase purchase, Account account) =>
        b.Transactions.CreateAsync(new Transaction
        {
            Date = purchase.Date, Description = purchase.Description, PayeeId = purchase.PayeeId, PurchaseId = purchase.Id,
            CreatedByUserId = b.UserId, Lines = [Line(account, purchase.TotalAmount, EntryType.Debit)],
        });

    /// <summary>An edit as PurchaseForm sends it: a fresh Purchase with the id, and the rows with their ids.</summary>
    private static async Task<PaymentDateSync> EditAsync(Books b, Purchase purchase, DateTime date, Guid? payeeId, string description = "Super",
        IReadOnlyList<PurchaseItem>? items = null)
    {
        // The purchase is reloaded so that, without explicit items, the stored rows are resent
        // with their ids; the new Purchase carries no Items because they go in as the second
        // argument.
        var loaded = (await b.Purchases.GetByIdAsync(purchase.Id))!;
        items ??= [.. loaded.Items.Select(i => new PurchaseItem { Id = i.Id, Description = i.Description, Amount = i.Amount, CategoryId = i.CategoryId })];
        return await b.Purchases.UpdateAsync(new Purchase
        {
            Id = purchase.Id, Description = description, Date = date, TotalAmount = items.Sum(i => i.Amount), CurrencyId = Ars,
            PayeeId = payeeId, CreatedByUserId = b.UserId,
        }, items);
    }

    [Fact]
    public async Task A_purchase_paid_from_the_bank_reads_back_with_items_and_suggests_its_payees_category()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars, 1000m);
        var payee = await b.PayeeAsync("Coto");
        var food = await b.CategoryAsync("Comida");
        var home = await b.CategoryAsync("Hogar");
        var purchase = await BuyAsync(b, payee.Id, ("Carne", 200m, food.Id), ("Lavandina", 100m, home.Id));
        // Paying 200 + 100 from the bank leaves 1000 - 300 = 700.
        await PayFromAsync(b, purchase, bank);
        b.Uow.ClearChangeTracker();

        var read = (await b.Purchases.GetByIdAsync(purchase.Id))!;
        Assert.Equal([200m, 100m], read.Items.OrderByDescending(i => i.Amount).Select(i => i.Amount));
        Assert.Equal(700m, await b.BalanceAsync(bank));
        Assert.Equal(purchase.Id, (await b.Purchases.GetRecentAsync(payee.Id)).Single().Id);
        Assert.Equal(food.Id, await b.Purchases.GetSuggestedCategoryForPayeeAsync(payee.Id));
        // Once this purchase is excluded, the payee has no other purchase to suggest from, so the
        // result is null.
        Assert.Null(await b.Purchases.GetSuggestedCategoryForPayeeAsync(payee.Id, purchase.Id));
        // A purchase holding only a total is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Purchases.CreateAsync(new Purchase { TotalAmount = 10m }));
    }

    [Fact]
    public async Task An_edit_keeps_changes_and_adds_items_by_id_and_drops_the_missing_ones()
    {
        using var b = new Books();
        var purchase = await BuyAsync(b, null, ("Carne", 200m, null), ("Pan", 50m, null));
        var kept = purchase.Items.Single(i => i.Description == "Carne");
        var dropped = purchase.Items.Single(i => i.Description == "Pan");

        // Carne keeps its id with a new amount, Queso comes in with a new id, and Pan is left out.
        await EditAsync(b, purchase, Day, null, items:
        [
            new PurchaseItem { Id = kept.Id, Description = "Carne", Amount = 250m },
            new PurchaseItem { Id = Guid.NewGuid(), Description = "Queso", Amount = 80m },
        ]);
        // The form opens again on the same scope and saves without changes.
        await EditAsync(b, purchase, Day, null);

        b.Uow.ClearChangeTracker();
        var items = (await b.Purchases.GetByIdAsync(purchase.Id))!.Items.OrderBy(i => i.Description).ToList();
        Assert.Equal([("Carne", 250m), ("Queso", 80m)], items.Select(i => (i.Description, i.Amount)));
        Assert.Equal(kept.Id, items[0].Id);
        // The item left out is soft-deleted: only a lookup that ignores filters finds it, with
        // IsDeleted set.
        Assert.True((await b.Uow.PurchaseItems.FindIgnoringFiltersAsync(i => i.Id == dropped.Id)).Single().IsDeleted);
        // EditAsync recomputes the total: 250 + 80 = 330.
        Assert.Equal(330m, (await b.Purchases.GetByIdAsync(purchase.Id))!.TotalAmount);
    }

    [Fact]
    public async Task A_new_date_and_payee_follow_to_the_payment_that_still_shares_the_purchase_date()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars, 1000m);
        var payee = await b.PayeeAsync("Coto");
        var purchase = await BuyAsync(b, null, ("Carne", 200m, null));
        var payment = await PayFromAsync(b, purchase, bank);

        // An unchanged date needs no sync. Moving the date three days, with a payee and an empty
        // description, moves the payment, which takes the new date, the payee, and the payee's
        // display name as its description.
        Assert.Equal(PaymentDateSync.NotNeeded, await EditAsync(b, purchase, Day, null));
        Assert.Equal(PaymentDateSync.Moved, await EditAsync(b, purchase, Day.AddDays(3), payee.Id, description: ""));
        Assert.Equal((Day.AddDays(3), payee.Id, "Coto"), (payment.Date, payment.PayeeId, payment.Description));

        // Once the payment's date differs from the purchase's, the next date change is skipped,
        // but the cleared payee still reaches the payment.
        payment.Date = Day;
        await b.Transactions.UpdateAsync(payment);
        Assert.Equal(PaymentDateSync.SkippedDiverging, await EditAsync(b, purchase, Day.AddDays(5), null));
        Assert.Equal((Day, (Guid?)null), (payment.Date, payment.PayeeId));
    }

    [Fact]
    public async Task Installment_payments_take_the_payee_but_not_the_date_and_a_closed_cycle_keeps_its_payment()
    {
        using var b = new Books();
        var (card, cycle) = await b.CardAsync(new DateTime(2026, 3, 15));
        var payee = await b.PayeeAsync("Fravega");
        var inInstallments = await BuyAsync(b, null, ("Tele", 300m, null));
        var (plan, _) = await b.InstallmentsAsync(card, 300m, 3, Day, purchaseId: inInstallments.Id);

        // Installment payments are reported as diverging, so no date moves. Even so, the plan and
        // each installment take the new payee and description, and the installment descriptions
        // are rebuilt as "Tele - cuota n/3".
        Assert.Equal(PaymentDateSync.SkippedDiverging, await EditAsync(b, inInstallments, Day.AddDays(1), payee.Id, "Tele"));
        Assert.Equal((payee.Id, "Tele"), (plan.PayeeId, plan.Description));
        Assert.All(await b.Uow.Transactions.FindAsync(t => t.InstallmentPlanId == plan.Id), t => Assert.Equal(payee.Id, t.PayeeId));
        Assert.Contains(await b.Uow.Transactions.FindAsync(t => t.PurchaseId == inInstallments.Id), t => t.Description == "Tele - cuota 2/3");

        var onCard = await BuyAsync(b, null, ("Pan", 20m, null));
        var payment = await PayFromAsync(b, onCard, card);
        // A card payment dated inside the open cycle lands in it; once that cycle closes, the date
        // change is skipped as locked and the payment keeps Day.
        Assert.Equal(cycle.Id, payment.BillingCycleId);
        await b.Cycles.CloseAsync(cycle.Id);
        Assert.Equal(PaymentDateSync.SkippedLockedCycle, await EditAsync(b, onCard, Day.AddDays(1), null));
        Assert.Equal(Day, payment.Date);
    }

    [Fact]
    public async Task Deleting_a_purchase_keeps_its_payments_and_attachments_unlinked()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars, 1000m);
        var purchase = await BuyAsync(b, null, ("Carne", 200m, null));
        var payment = await PayFromAsync(b, purchase, bank);
        var attachment = await b.Attachments.CreateAsync(purchase.Id, null, b.UserId, [AttachmentTests.File("ticket.pdf", AttachmentTests.Pdf)]);

        // Deleting the purchase leaves its payment with a null PurchaseId and the bank still at
        // 800, and sends the attachment back to the inbox.
        await b.Purchases.DeleteAsync(purchase.Id);
        b.Uow.ClearChangeTracker();

        Assert.Null(await b.Purchases.GetByIdAsync(purchase.Id));
        Assert.Null((await b.Uow.Transactions.GetByIdAsync(payment.Id))!.PurchaseId);
        Assert.Equal(800m, await b.BalanceAsync(bank));
        Assert.Equal(attachment.Id, (await b.Attachments.GetInboxAsync(b.UserId)).Single().Id);
    }
}
