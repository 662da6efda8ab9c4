/*
 * Runs AccountService and TransactionService on a Books fixture the same way the account and
 * transaction forms call them. Each test builds its own Books, creates accounts and movements, and
 * checks balances and results through the services. The tests cover each account's currency set,
 * archiving and deletion rules, transfers between currencies, and split expenses.
 */
using Lansanex.MyFinances.Core.Entities;
using static Lansanex.MyFinances.Tests.Core.Books;

namespace Lansanex.MyFinances.Tests.Core;

/// <summary>Issue 8: AccountService and TransactionService as the account and transaction forms call them.</summary>
public class AccountAndTransactionTests
{
    /// <summary>
    /// A fixed date keeps every movement on the same day in every run.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 10);
    /// <summary>
    /// Both lines of a transfer use the seeded transfer category.
    /// </summary>
    private static readonly Guid Transfer = Lansanex.MyFinances.Core.Constants.SeedIds.CategoryTransferencia;

    [Fact]
    public async Task Account_list_archive_reactivate_and_balance_from_opening_income_and_expense_in_its_own_currencies()
    {
        using var b = new Books();
        // The opening balance is 1000, plus 500 income, minus 200 expense, which gives the 1300
        // checked below.
        var bank = await b.AccountAsync("Banco", Ars, 1000m);
        await b.IncomeAsync(bank, Day, 500m);
        await b.ExpenseAsync(bank, Day, 200m);
        Assert.Equal(1300m, await b.BalanceAsync(bank));
        // The account holds only ARS, so an expense in USD is refused before anything is saved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.ExpenseAsync(bank, Day, 5m, currency: Usd)); // a currency the account doesn't hold

        await b.Accounts.ArchiveAsync(bank.Id);
        Assert.DoesNotContain(await b.Accounts.GetActiveAccountsAsync(), a => a.Id == bank.Id);
        await b.Accounts.ReactivateAsync(bank.Id);
        Assert.Contains(await b.Accounts.GetActiveAccountsAsync(), a => a.Id == bank.Id);
    }

    [Fact]
    public async Task Currencies_and_accounts_in_use_cannot_be_removed_and_an_archived_unused_account_is_deleted_with_its_currencies()
    {
        using var b = new Books();
        var used = await b.AccountAsync("Banco", Ars, 100m);
        var (card, _) = await b.CardAsync(new DateTime(2026, 1, 15));
        var empty = await b.AccountAsync("Vacia", Ars);
        var usd = new AccountCurrency { AccountId = used.Id, CurrencyId = Usd };
        await b.Uow.AccountCurrencies.AddAsync(usd);
        await b.Uow.SaveChangesAsync();
        await b.ExpenseAsync(used, Day, 10m);
        // ARS is in use by the 10 expense, so removing it is refused. USD was never used, so it is
        // removed and the balance keeps only the ARS key.
        var ars = (await b.Uow.AccountCurrencies.FindAsync(c => c.AccountId == used.Id && c.CurrencyId == Ars)).Single();
        Assert.False((await b.Accounts.RemoveCurrencyAsync(ars.Id)).Success);
        Assert.True((await b.Accounts.RemoveCurrencyAsync(usd.Id)).Success);
        Assert.Equal([Ars], (await b.Accounts.GetBalanceAsync(used)).Keys);

        // An active account cannot be deleted. After it is archived, its one movement still blocks
        // deletion, and the result points to /transactions.
        Assert.False((await b.Accounts.DeleteAsync(used.Id)).Success);
        await b.Accounts.ArchiveAsync(used.Id);
        var refused = await b.Accounts.DeleteAsync(used.Id);
        Assert.Equal((false, "/transactions"), (refused.Success, refused.BlockingRoute));
        Assert.Contains("1 movimiento(s)", refused.BlockingMessage);
        await b.Accounts.ArchiveAsync(card.Id);
        // The card from CardAsync is blocked in the same way, by its one statement.
        Assert.Contains("1 resumen(es)", (await b.Accounts.DeleteAsync(card.Id)).BlockingMessage);

        await b.Accounts.ArchiveAsync(empty.Id);
        // An archived account with no movements is deleted together with its currency rows.
        Assert.True((await b.Accounts.DeleteAsync(empty.Id)).Success);
        Assert.Empty(await b.Uow.Accounts.FindAsync(a => a.Id == empty.Id));
        Assert.Empty(await b.Uow.AccountCurrencies.FindAsync(c => c.AccountId == empty.Id));
    }

    [Fact]
    public async Task Transfer_between_currencies_moves_each_side_by_its_own_amount()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars, 150000m);
        var dollars = await b.AccountAsync("Dolares", Usd);

        // Each line carries its own amount with no exchange rate: 150000 minus 100000 leaves 50000
        // ARS in the bank, and the dollar account gets 80 USD.
        var transfer = await b.MoveAsync(Day, "Compra USD",
            Line(bank, 100000m, EntryType.Debit, Transfer),
            Line(dollars, 80m, EntryType.Credit, Transfer, Usd));

        Assert.Equal(50000m, await b.BalanceAsync(bank));
        Assert.Equal(80m, await b.BalanceAsync(dollars, Usd));
        Assert.Contains(await b.Transactions.GetByAccountAsync(dollars.Id), t => t.Id == transfer.Id);
        // One account may not both give and take the same currency in one movement.
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.MoveAsync(Day, "Mal",
            Line(bank, 5m, EntryType.Debit), Line(bank, 5m, EntryType.Credit)));
    }

    [Fact]
    public async Task Split_expense_counts_its_total_keeps_each_category_and_edits_and_deletes_as_a_whole()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars, 2000m);
        var food = await b.CategoryAsync("Comida");
        var home = await b.CategoryAsync("Hogar");

        // The split is 300 + 700 = 1000 out of 2000, leaving 1000. The update changes it to 400 +
        // 200 = 600, leaving 1400.
        var tx = await b.MoveAsync(Day, "Super", Line(bank, 300m, EntryType.Debit, food.Id), Line(bank, 700m, EntryType.Debit, home.Id));
        Assert.Equal(1000m, await b.BalanceAsync(bank));

        await b.Transactions.UpdateWithLinesAsync(tx.Id, Day.AddDays(1), "Super", null, null,
            [Line(bank, 400m, EntryType.Debit, food.Id), Line(bank, 200m, EntryType.Debit, home.Id)]);
        Assert.Equal(1400m, await b.BalanceAsync(bank));
        var lines = await b.Uow.TransactionLines.FindAsync(l => l.TransactionId == tx.Id);
        // The lines are sorted by amount, largest first, so food (400) comes before home (200) and
        // each keeps its category.
        Assert.Equal([(food.Id, 400m), (home.Id, 200m)], lines.OrderBy(l => l.Amount).Reverse().Select(l => (l.CategoryId!.Value, l.Amount)));

        // Deleting the transaction removes all its lines together, which brings the balance back
        // to the opening 2000.
        await b.Transactions.DeleteAsync(tx.Id);
        Assert.Equal(2000m, await b.BalanceAsync(bank));
        Assert.DoesNotContain(await b.Transactions.GetAllAsync(), t => t.Id == tx.Id);
    }
}
