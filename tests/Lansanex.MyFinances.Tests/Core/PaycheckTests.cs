/*
 * Checks that a paycheck receipt turns its items' net into deposits on the allocated accounts,
 * that updates replace those deposits, and that deletion removes them. It also checks which
 * existing incomes can be linked as the deposit instead of creating one. Items, To and Receipt
 * build the parts that CreateAsync takes separately: a header dated Day in Ars, item lines with
 * deductions as negatives, and per-account allocations.
 */
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using static Lansanex.MyFinances.Tests.Core.Books;

namespace Lansanex.MyFinances.Tests.Core;

/// <summary>Issue 9: PaycheckService as PaycheckForm and LinkDepositDialog call it.</summary>
public class PaycheckTests
{
    private static readonly DateTime Day = new(2026, 3, 10);

    private static List<PaycheckItem> Items(params (string Name, decimal Amount)[] items) =>
        [.. items.Select(i => new PaycheckItem { Description = i.Name, Amount = i.Amount })];

    private static List<PaycheckAllocation> To(params (Account Account, decimal Amount)[] parts) =>
        [.. parts.Select(p => new PaycheckAllocation { AccountId = p.Account.Id, CurrencyId = Ars, Amount = p.Amount })];

    private static PaycheckReceipt Receipt(Books b, Payee employer) =>
        new() { Date = Day, CurrencyId = Ars, PayeeId = employer.Id, CreatedByUserId = b.UserId };

    [Fact]
    public async Task A_paycheck_deposits_its_allocations_and_edits_and_deletes_replace_or_remove_them()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars);
        var wallet = await b.AccountAsync("Billetera", Ars);
        var employer = await b.PayeeAsync("Empresa");
        var salary = await b.CategoryAsync("Sueldo", CategoryGroup.Income);

        // The net is 1000 - 170 = 830, allocated as 530 to the bank and 300 to the wallet, which
        // the two balances then show.
        var receipt = await b.Paychecks.CreateAsync(Receipt(b, employer), Items(("Basico", 1000m), ("Jubilacion", -170m)),
            To((bank, 530m), (wallet, 300m)), salary.Id);
        Assert.Equal((530m, 300m), (await b.BalanceAsync(bank), await b.BalanceAsync(wallet)));
        Assert.Equal(salary.Id, await b.Paychecks.GetDepositCategoryIdAsync(receipt));
        // The category just used comes back as the default for the next deposit.
        Assert.Equal(salary.Id, await b.Paychecks.GetDefaultDepositCategoryIdAsync());
        Assert.Equal(receipt.Id, (await b.Paychecks.GetRecentAsync(employer.Id, 1)).Single().Id);
        // An item without a description is refused, and so is a net of 100 - 100 = 0 against an
        // allocation of 100.
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Paychecks.CreateAsync(Receipt(b, employer), Items(("", 100m)), To((bank, 100m))));
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Paychecks.CreateAsync(Receipt(b, employer), Items(("Basico", 100m), ("Descuento", -100m)), To((bank, 100m))));

        // The update moves the receipt a day later, nets 1200 - 200 = 1000 entirely to the bank
        // and drops the wallet allocation, so the wallet falls back to 0.
        await b.Paychecks.UpdateAsync(receipt.Id, Day.AddDays(1), Ars, employer.Id, null,
            Items(("Basico", 1200m), ("Jubilacion", -200m)), To((bank, 1000m)), salary.Id);
        b.Uow.ClearChangeTracker();
        var read = (await b.Paychecks.GetByIdAsync(receipt.Id))!;
        Assert.Equal((1000m, 1, Day.AddDays(1)), (read.Items.Sum(i => i.Amount), read.Allocations.Count, read.Date));
        Assert.Equal((1000m, 0m), (await b.BalanceAsync(bank), await b.BalanceAsync(wallet)));
        // The deposit transaction follows the receipt's new date.
        Assert.Equal(Day.AddDays(1), (await b.Uow.Transactions.GetByIdAsync(read.TransactionId!.Value))!.Date);

        await b.Paychecks.DeleteAsync(receipt.Id);
        // Deleting the receipt removes the deposit, leaving the bank at its opening 0.
        Assert.Equal(0m, await b.BalanceAsync(bank));
        Assert.Empty(await b.Paychecks.GetRecentAsync());
    }

    [Fact]
    public async Task Linkable_deposits_are_plain_incomes_within_the_window_not_yet_linked()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars, 1000m);
        var other = await b.AccountAsync("Otro", Ars);
        var employer = await b.PayeeAsync("Empresa");
        var salary = await b.CategoryAsync("Sueldo", CategoryGroup.Income);
        // Incomes exactly 45 days before and late on day 45 after fall inside the 45-day window;
        // those 46 days out do not, and neither do the expense or the transfer.
        var early = await b.IncomeAsync(bank, Day.AddDays(-45), 100m);
        var late = await b.IncomeAsync(bank, Day.AddDays(45).AddHours(23), 100m);
        await b.IncomeAsync(bank, Day.AddDays(46), 100m);
        await b.IncomeAsync(bank, Day.AddDays(-46), 100m);
        await b.ExpenseAsync(bank, Day, 100m);
        await b.MoveAsync(Day, "Transfer", Line(other, 50m, EntryType.Debit, SeedIds.CategoryTransferencia), Line(bank, 50m, EntryType.Credit, SeedIds.CategoryTransferencia));
        var near = await b.IncomeAsync(bank, Day.AddDays(1), 830m);

        var linkable = await b.Paychecks.GetLinkableDepositsAsync(Day, 45);
        // The expected order is the income one day after, then the one 45 days after, then the one
        // 45 days before.
        Assert.Equal([near.Id, late.Id, early.Id], linkable.Select(d => d.Transaction.Id));

        // Passing near's id links that income as the deposit instead of creating a new one, and it
        // takes the employer as payee and the salary category.
        await b.Paychecks.CreateAsync(Receipt(b, employer), Items(("Basico", 830m)), To((bank, 830m)), salary.Id, near.Id);
        Assert.Equal((employer.Id, salary.Id), (near.PayeeId, near.Lines.Single().CategoryId));
        // No second deposit is added: 1000 opening + 4 × 100 incomes - 100 expense + 50 transfer
        // credit + 830 = 2180.
        Assert.Equal(2180m, await b.BalanceAsync(bank));
        // A linked income drops off the list and cannot be linked to another receipt.
        Assert.DoesNotContain(await b.Paychecks.GetLinkableDepositsAsync(Day, 45), d => d.Transaction.Id == near.Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            b.Paychecks.CreateAsync(Receipt(b, employer), Items(("Basico", 830m)), To((bank, 830m)), null, near.Id));
    }
}
