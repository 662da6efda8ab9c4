using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;

namespace Lansanex.MyFinances.Tests.Core;

public class AccountBalanceTests
{
    [Fact]
    public async Task An_expense_lowers_the_account_balance_from_its_opening_balance()
    {
        using var db = new TestDb();
        var uow = db.UnitOfWork;
        var cycles = new BillingCycleService(uow);
        var accounts = new AccountService(uow, cycles);
        var transactions = new TransactionService(uow, cycles);

        var account = await accounts.CreateAsync(new Account
        {
            Name = "Banco", Type = AccountType.BankAccount, InstitutionId = SeedIds.InstitutionCash,
        });
        await uow.AccountCurrencies.AddAsync(new AccountCurrency
        {
            AccountId = account.Id, CurrencyId = SeedIds.CurrencyArs, OpeningBalance = 1000m, IsPrimary = true,
        });
        await uow.SaveChangesAsync();

        await transactions.CreateAsync(new Transaction
        {
            Date = DateTime.Today, Description = "Supermercado",
            Lines = [new TransactionLine { AccountId = account.Id, CurrencyId = SeedIds.CurrencyArs, Amount = 250m, EntryType = EntryType.Debit }],
        });

        var balance = await accounts.GetBalanceAsync(account);
        Assert.Equal(750m, balance[SeedIds.CurrencyArs]);

        await Assert.ThrowsAsync<InvalidOperationException>(() => transactions.CreateAsync(new Transaction
        {
            Date = DateTime.Today, Description = "Otra moneda",
            Lines = [new TransactionLine { AccountId = account.Id, CurrencyId = SeedIds.CurrencyUsd, Amount = 5m, EntryType = EntryType.Debit }],
        }));
    }
}
