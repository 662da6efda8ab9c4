/*
 * Exercises the report service against an in-memory set of books built with the `Books` helpers.
 * The tests cover the two-month income and expense summary, currency conversion through a bridge
 * currency, account scope and shared permissions, category reports with split purchases and
 * compensating categories, and month-by-month net worth. Each test seeds accounts, rates and
 * movements first. It then reads account ids for a scope through `GetReportAccountIdsAsync` and
 * passes them to the report call, so the scope decides which accounts a report sees. The two local
 * helpers save immediately, so later account and movement setup can rely on the currency ids and
 * rates they create.
 */
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;
using static Lansanex.MyFinances.Tests.Core.Books;

namespace Lansanex.MyFinances.Tests.Core;

/// <summary>Issue 10: ReportService as MonthlySummary, NetWorthEvolution and the category reports call it.</summary>
public class ReportTests
{
    /// <summary>
    /// First instants of three consecutive 2026 months, used as window bounds and as movement
    /// dates. `AddTicks(-1)` on one of them gives the last instant of the month before.
    /// </summary>
    private static readonly DateTime Feb = new(2026, 2, 1), Mar = new(2026, 3, 1), Apr = new(2026, 4, 1);

    /// <summary>
    /// Adds an active currency whose name and symbol both repeat the code, with 2 decimals, and
    /// saves it before returning its id. Accounts and rates created afterwards can then refer to
    /// that id.
    /// </summary>
    private static async Task<Guid> CurrencyAsync(Books b, string code)
    {
        var currency = new Currency { Code = code, Name = code, Symbol = code, DecimalPlaces = 2, IsActive = true };
        await b.Uow.Currencies.AddAsync(currency);
        await b.Uow.SaveChangesAsync();
        return currency.Id;
    }

    /// <summary>
    /// Stores a single dated exchange rate from one currency to another and saves it at once.
    /// </summary>
    private static async Task RateAsync(Books b, Guid from, Guid to, decimal rate, DateTime date)
    {
        await b.Uow.ExchangeRates.AddAsync(new ExchangeRate { FromCurrencyId = from, ToCurrencyId = to, Rate = rate, Date = date, Source = "manual" });
        await b.Uow.SaveChangesAsync();
    }

    /// <summary>MonthlySummary: the anchor month and the one before, in the scope's accounts.</summary>
    private static async Task<MonthlyIncomeExpenseResult> SummaryAsync(Books b, DateTime anchor, ReportAccountScope scope = ReportAccountScope.Mine) =>
        await b.Reports.GetIncomeExpenseByMonthAsync(anchor.AddMonths(-1), anchor.AddMonths(1), Ars,
            await b.Reports.GetReportAccountIdsAsync(b.UserId, scope));

    /// <summary>
    /// February: the 77 on the last tick of January is outside the window and the 300 on the last
    /// tick of February is inside it. The card purchase of 200 counts, giving 500 of expense. The
    /// 400 transfer and the 200 statement payment add nothing, so the card spend is not counted
    /// twice.
    /// </summary>
    [Fact]
    public async Task Monthly_summary_counts_each_month_inside_its_bounds_without_transfers_or_card_statement_payments()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars, 10000m);
        var savings = await b.AccountAsync("Ahorro", Ars);
        var (card, cycle) = await b.CardAsync(Feb.AddDays(14));
        await b.ExpenseAsync(bank, Feb.AddTicks(-1), 77m);
        await b.IncomeAsync(bank, Feb, 1000m);
        await b.ExpenseAsync(bank, Mar.AddTicks(-1), 300m);
        await b.ExpenseAsync(card, Feb.AddDays(9), 200m);
        await b.MoveAsync(Feb.AddDays(3), "Ahorro", Line(bank, 400m, EntryType.Debit, SeedIds.CategoryTransferencia), Line(savings, 400m, EntryType.Credit, SeedIds.CategoryTransferencia));
        // The cycle is closed before it is paid, and the payment moves 200 from the bank to the
        // card on February 21.
        await b.Cycles.CloseAsync(cycle.Id);
        await b.Cycles.PayAsync(cycle.Id, b.UserId, [(bank.Id, Ars, 200m, card.Id, Ars, 200m)], Feb.AddDays(20));
        await b.IncomeAsync(bank, Mar, 2000m);
        await b.ExpenseAsync(bank, Mar, 500m);
        await b.ExpenseAsync(bank, Apr, 999m);

        var result = await SummaryAsync(b, Mar);
        Assert.Equal([new MonthlyIncomeExpense(2026, 2, 1000m, 500m), new MonthlyIncomeExpense(2026, 3, 2000m, 500m)], result.Months);
        // March savings rate: (2000 − 500) / 2000 = 0.75.
        Assert.Equal(0.75m, result.Months[1].SavingsRate);
        Assert.Equal(0, result.AccountsWithoutRate);
    }

    /// <summary>
    /// The 10 EUR take the February rate of 1.1 rather than April's 1.5: 10 × 1.1 = 11 USD × 1000 =
    /// 11000 ARS. Add the 2 USD × 1000 = 2000 and March expense is 13000. Income is 0 because the
    /// BRL movements have no rate.
    /// </summary>
    [Fact]
    public async Task Other_currencies_convert_at_the_rate_of_their_date_through_the_bridge_and_accounts_without_rate_are_only_counted()
    {
        using var b = new Books();
        var eur = await CurrencyAsync(b, "EUR");
        var brl = await CurrencyAsync(b, "BRL");
        // There is no direct EUR or USD rate into the target currency ARS except USD→ARS. Euros
        // therefore reach ARS through USD.
        await RateAsync(b, Usd, Ars, 1000m, Feb);
        await RateAsync(b, eur, Usd, 1.1m, Feb);
        await RateAsync(b, eur, Usd, 1.5m, Apr);
        var euros = await b.AccountAsync("Euros", eur);
        var dollars = await b.AccountAsync("Dolares", Usd);
        var reais = await b.AccountAsync("Reais", brl);
        await b.ExpenseAsync(euros, Mar, 10m, currency: eur);
        await b.ExpenseAsync(dollars, Mar, 2m, currency: Usd);
        await b.ExpenseAsync(reais, Mar, 50m, currency: brl);
        await b.IncomeAsync(reais, Mar, 80m, currency: brl);

        var result = await SummaryAsync(b, Mar);
        Assert.Equal(new MonthlyIncomeExpense(2026, 3, 0m, 13000m), result.Months.Single());
        // The reais account has two unconverted movements but counts once, as one account without
        // a rate.
        Assert.Equal(1, result.AccountsWithoutRate);
    }

    /// <summary>
    /// "Compartida" is shared with balance visible, "Oculta" is shared without it, and "Ajena" has
    /// no permission at all. Only the first should join the wider scope.
    /// </summary>
    [Fact]
    public async Task The_scope_adds_shared_accounts_whose_balance_may_be_seen()
    {
        using var b = new Books();
        var other = Guid.NewGuid();
        var mine = await b.AccountAsync("Mia", Ars);
        var shared = await b.AccountAsync("Compartida", Ars, owner: other);
        var hidden = await b.AccountAsync("Oculta", Ars, owner: other);
        await b.AccountAsync("Ajena", Ars, owner: other);
        foreach (var (account, canSee) in new[] { (shared, true), (hidden, false) })
            await b.Uow.AccountPermissions.AddAsync(new AccountPermission { AccountId = account.Id, UserId = b.UserId, Level = AccountAccessLevel.ReadOnly, CanSeeBalance = canSee });
        await b.Uow.SaveChangesAsync();
        // Each account listed as active gets a 100 expense in March, so the expense totals show
        // which accounts a scope lets through.
        foreach (var account in await b.Accounts.GetActiveAccountsAsync())
            await b.ExpenseAsync(account, Mar, 100m);

        Assert.Equal([mine.Id], await b.Reports.GetReportAccountIdsAsync(b.UserId, ReportAccountScope.Mine));
        Assert.Equal(new HashSet<Guid> { mine.Id, shared.Id }, await b.Reports.GetReportAccountIdsAsync(b.UserId, ReportAccountScope.AllAccessible));
        Assert.Equal(100m, (await SummaryAsync(b, Mar)).Months.Single().Expense);
        Assert.Equal(200m, (await SummaryAsync(b, Mar, ReportAccountScope.AllAccessible)).Months.Single().Expense);
    }

    /// <summary>
    /// The 400 purchase is reported per item, 100 to Hogar and 300 to Auto. The two subcategory
    /// expenses add up to 75 under "Hogar › Otros". Salud nets its 30 income against its 100
    /// expense to give 70, and that income stays out of the income report.
    /// </summary>
    [Fact]
    public async Task Category_reports_name_subcategories_split_purchases_by_item_net_compensations_and_drill_down_per_transaction()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars, 10000m);
        var home = await b.CategoryAsync("Hogar");
        var car = await b.CategoryAsync("Auto");
        var homeOther = await b.CategoryAsync("Otros", parent: home.Id);
        await b.CategoryAsync("Otros", parent: car.Id);
        var health = await b.CategoryAsync("Salud", compensates: true);
        var salary = await b.CategoryAsync("Sueldo", CategoryGroup.Income);
        var purchase = await b.Purchases.CreateAsync(new Purchase
        {
            Date = Mar, TotalAmount = 400m, Items = [new PurchaseItem { Description = "a", Amount = 100m, CategoryId = home.Id }, new PurchaseItem { Description = "b", Amount = 300m, CategoryId = car.Id }],
        });
        // The transaction carries one uncategorised debit line. The categories come from the
        // linked purchase's items.
        await b.Transactions.CreateAsync(new Transaction { Date = Mar, Description = "Compra", PurchaseId = purchase.Id, Lines = [Line(bank, 400m, EntryType.Debit)] });
        var first = await b.ExpenseAsync(bank, Mar, 50m, homeOther.Id);
        var second = await b.ExpenseAsync(bank, Mar.AddDays(1), 25m, homeOther.Id);
        await b.ExpenseAsync(bank, Mar, 100m, health.Id);
        await b.IncomeAsync(bank, Mar, 30m, health.Id);
        await b.IncomeAsync(bank, Mar, 1000m, salary.Id);

        var expenses = await b.Reports.GetExpensesByCategoryAsync(Mar, Apr, Ars);
        Assert.Equal([("Auto", 300m), ("Hogar", 100m), ("Hogar › Otros", 75m), ("Salud", 70m)],
            expenses.Categories.Select(c => (c.CategoryName, c.Amount)));
        var income = await b.Reports.GetIncomeByCategoryAsync(Mar, Apr, Ars);
        Assert.Equal([(salary.Id, 1000m)], income.Categories.Select(c => (c.CategoryId!.Value, c.Amount)));

        // Drill-down for one category: the amount each transaction adds to Hogar's "Otros" through
        // debits on the bank account.
        var drill = await b.Reports.GetCategoryContributionsAsync(Mar, Apr, Ars, new HashSet<Guid> { bank.Id }, EntryType.Debit, homeOther.Id);
        Assert.Equal(new Dictionary<Guid, decimal> { [first.Id] = 50m, [second.Id] = 25m }, drill);
    }

    /// <summary>
    /// The 10 USD opening balance counts from March, the month the account opens. The 1 USD
    /// exchanged in on February 5 still counts in February. February: bank 1000 + 500 − 1000 = 500,
    /// plus 1 USD × 1000 = 1500. March: 500 + 11 USD × 1000 − 200 card = 11300. April has no
    /// movements and repeats 11300.
    /// </summary>
    [Fact]
    public async Task Net_worth_runs_month_by_month_from_opening_balances_in_the_target_currency()
    {
        using var b = new Books();
        await new ExchangeRateService(b.Uow, b.Db).SetRateAsync(Usd, Ars, 1000m);
        var bank = await b.AccountAsync("Banco", Ars, 1000m, openedOn: new DateTime(2026, 1, 5));
        var dollars = await b.AccountAsync("Dolares", Usd, 10m, openedOn: Mar.AddDays(2));
        var (card, _) = await b.CardAsync(Mar.AddDays(14));
        await b.IncomeAsync(bank, Feb.AddDays(3), 500m);
        await b.MoveAsync(Feb.AddDays(4), "Cambio", Line(bank, 1000m, EntryType.Debit, SeedIds.CategoryTransferencia), Line(dollars, 1m, EntryType.Credit, SeedIds.CategoryTransferencia, Usd));
        await b.ExpenseAsync(card, Mar.AddDays(5), 200m);

        var mine = await b.Reports.GetReportAccountIdsAsync(b.UserId, ReportAccountScope.Mine);
        // The end bound is May 1, so the months returned are February, March and April.
        var result = await b.Reports.GetNetWorthByMonthAsync(Feb, Apr.AddMonths(1), Ars, mine);
        Assert.Equal([(2, 1500m), (3, 11300m), (4, 11300m)], result.Months.Select(m => (m.Month, m.Balance)));
        // A window starting mid-month counts its first month's movements once.
        Assert.Equal(result.Months, (await b.Reports.GetNetWorthByMonthAsync(Feb.AddDays(14), Apr.AddMonths(1), Ars, mine)).Months);
    }
}
