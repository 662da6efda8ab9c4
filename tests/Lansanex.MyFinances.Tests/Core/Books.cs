/*
 * Builds one isolated book per test: a fresh TestDb, a random user id, and Core's services sharing
 * one unit of work. Helpers insert accounts, cards, categories, payees, transactions and
 * installment plans and save them straight away. Tests import the class statically for Ars and
 * Line and read results back through BalanceAsync or Uow. Disposing it disposes the database.
 */
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;

namespace Lansanex.MyFinances.Tests.Core;

/// <summary>One space with Core's services wired as the app's DI does, and shorthands for its rows.</summary>
internal sealed class Books : IDisposable
{
    /// <summary>
    /// Seeded currency ids, so rows can refer to them without creating currencies.
    /// </summary>
    public static readonly Guid Ars = SeedIds.CurrencyArs, Usd = SeedIds.CurrencyUsd;

    public TestDb Db { get; } = new();
    /// <summary>
    /// A new id per instance, so lookups by user, such as the inbox and duplicates, see only this
    /// test's rows.
    /// </summary>
    public Guid UserId { get; } = Guid.NewGuid();
    public IUnitOfWork Uow => Db.UnitOfWork;
    public BillingCycleService Cycles { get; }
    public AccountService Accounts { get; }
    public TransactionService Transactions { get; }
    public InstallmentService Installments { get; }
    public PurchaseService Purchases { get; }
    public PaycheckService Paychecks { get; }
    public AttachmentService Attachments { get; }
    public ReportService Reports { get; }

    public Books()
    {
        // Cycles is built first because AccountService, TransactionService and InstallmentService
        // take it; ReportService gets an ExchangeRateService over the same unit of work and
        // database.
        Cycles = new BillingCycleService(Uow);
        Accounts = new AccountService(Uow, Cycles);
        Transactions = new TransactionService(Uow, Cycles);
        Installments = new InstallmentService(Uow, Cycles);
        Purchases = new PurchaseService(Uow);
        Paychecks = new PaycheckService(Uow);
        Attachments = new AttachmentService(Uow);
        Reports = new ReportService(Uow, new ExchangeRateService(Uow, Db));
    }

    public async Task<Account> AccountAsync(string name, Guid currency, decimal opening = 0m,
        AccountType type = AccountType.BankAccount, Guid? owner = null, DateTime? openedOn = null)
    {
        // Every account, card or not, gets a fixed closing on the 15th and a payment ten days
        // after it; the card tests rely on that schedule for the cycles they create.
        var account = await Accounts.CreateAsync(new Account
        {
            Name = name, Type = type, InstitutionId = SeedIds.InstitutionCash, OwnerId = owner ?? UserId,
            ClosingScheduleType = ClosingScheduleType.FixedDay, ClosingFixedDay = 15,
            PaymentScheduleType = PaymentScheduleType.DaysFromClosing, PaymentDaysOffset = 10,
        });
        // The opening balance lives on a primary AccountCurrency row in the given currency, which
        // is where amounts such as a bank's 10000 start from.
        await Uow.AccountCurrencies.AddAsync(new AccountCurrency
        {
            AccountId = account.Id, CurrencyId = currency, OpeningBalance = opening, IsPrimary = true,
            OpeningBalanceDate = openedOn ?? new DateTime(2025, 1, 1),
        });
        await Uow.SaveChangesAsync();
        return account;
    }

    /// <summary>A card in ARS closing on the 15th, with its open cycle closing on <paramref name="firstClosing"/>.</summary>
    public async Task<(Account Card, BillingCycle Cycle)> CardAsync(DateTime firstClosing)
    {
        var card = await AccountAsync("Visa", Ars, type: AccountType.CreditCard);
        // The first cycle is inserted directly as open, with its payment ten days after closing,
        // matching the account schedule.
        var cycle = new BillingCycle
        {
            CardAccountId = card.Id, ClosingDate = firstClosing, PaymentDate = firstClosing.AddDays(10),
            Status = BillingCycleStatus.Open,
        };
        await Uow.BillingCycles.AddAsync(cycle);
        await Uow.SaveChangesAsync();
        return (card, cycle);
    }

    public async Task<Category> CategoryAsync(string name, CategoryGroup? group = CategoryGroup.Expense,
        Guid? parent = null, bool compensates = false)
    {
        // Group is set only on top-level categories; a category with a parent gets null.
        var category = new Category { Name = name, Group = parent is null ? group : null, ParentCategoryId = parent, CompensatesInReports = compensates };
        await Uow.Categories.AddAsync(category);
        await Uow.SaveChangesAsync();
        return category;
    }

    public async Task<Payee> PayeeAsync(string name)
    {
        var payee = new Payee { DisplayName = name, Type = PayeeType.Business };
        await Uow.Payees.AddAsync(payee);
        await Uow.SaveChangesAsync();
        return payee;
    }

    public static TransactionLine Line(Account account, decimal amount, EntryType type, Guid? category = null, Guid? currency = null) =>
        new() { AccountId = account.Id, CurrencyId = currency ?? Ars, Amount = amount, EntryType = type, CategoryId = category };

    /// <summary>A transaction as TransactionForm creates it.</summary>
    public Task<Transaction> MoveAsync(DateTime date, string description, params TransactionLine[] lines) =>
        Transactions.CreateAsync(new Transaction { Date = date, Description = description, CreatedByUserId = UserId, Lines = [.. lines] });

    /// <summary>
    /// An expense is one debit line and an income one credit line; in these tests a debit lowers an
    /// account's balance and a credit raises it.
    /// </summary>
    public Task<Transaction> ExpenseAsync(Account account, DateTime date, decimal amount, Guid? category = null, Guid? currency = null) =>
        MoveAsync(date, "Gasto", Line(account, amount, EntryType.Debit, category, currency));

    public Task<Transaction> IncomeAsync(Account account, DateTime date, decimal amount, Guid? category = null, Guid? currency = null) =>
        MoveAsync(date, "Ingreso", Line(account, amount, EntryType.Credit, category, currency));

    /// <summary>A card purchase in installments, as PurchasePay calls it; returns the plan and its installments in order.</summary>
    public async Task<(InstallmentPlan Plan, List<Transaction> Installments)> InstallmentsAsync(Account card, decimal total, int count, DateTime first,
        Guid? category = null, List<(Guid?, decimal)>? splits = null, Guid? purchaseId = null)
    {
        // The Ars currency entity is loaded and passed in, and the first installment's date
        // doubles as the purchase date.
        var plan = await Installments.CreateAsync(card, "Compra", total, (await Uow.Currencies.GetByIdAsync(Ars))!, count, first, category, null,
            categorySplits: splits, purchaseId: purchaseId, purchaseDate: first);
        // The installments are read back ordered by InstallmentNumber, so index 0 is the first.
        return (plan, [.. (await Uow.Transactions.FindAsync(t => t.InstallmentPlanId == plan.Id)).OrderBy(t => t.InstallmentNumber)]);
    }

    public async Task<decimal> BalanceAsync(Account account, Guid? currency = null) =>
        (await Accounts.GetBalanceAsync(account)).GetValueOrDefault(currency ?? Ars);

    public void Dispose() => Db.Dispose();
}
