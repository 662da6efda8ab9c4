/*
 * Exercises credit-card billing cycles: which cycle a card expense lands in, how closing and
 * payment dates follow the card's schedule, the open, closed and paid states with the actions each
 * allows, partial and excess payments, reclassification under a closed cycle, extra charges, and
 * installment plans. Each test starts from Books.CardAsync, whose open cycle closes on Closing,
 * and pays from a bank account through the PayAsync helper at the bottom. The assertions read
 * balances and per-currency totals keyed by Ars after each step, so every step's expected numbers
 * build on the steps before it.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;
using static Lansanex.MyFinances.Tests.Core.Books;

namespace Lansanex.MyFinances.Tests.Core;

/// <summary>Issue 8: BillingCycleService as BillingCycleDetail and CycleActionsUi call it, and card expenses.</summary>
public class BillingCycleTests
{
    /// <summary>
    /// The 15th, matching the fixed closing day that every Books account gets, so cycles created
    /// later also close on the 15th of later months.
    /// </summary>
    private static readonly DateTime Closing = new(2026, 1, 15);

    [Fact]
    public async Task Card_expenses_land_in_the_open_cycle_covering_their_date_and_a_later_one_opens_the_next()
    {
        using var b = new Books();
        var (card, first) = await b.CardAsync(Closing);

        // An expense five days before closing falls in the first cycle. Five days after, no open
        // cycle covers it, so one is opened for the next month. Three months ahead gets no cycle
        // at all.
        var inFirst = await b.ExpenseAsync(card, Closing.AddDays(-5), 100m);
        var afterClosing = await b.ExpenseAsync(card, Closing.AddDays(5), 40m);
        var future = await b.ExpenseAsync(card, DateTime.Today.AddMonths(3), 7m);

        Assert.Equal(first.Id, inFirst.BillingCycleId);
        var next = await b.Uow.BillingCycles.GetByIdAsync(afterClosing.BillingCycleId!.Value);
        // The new cycle closes on the next month's 15th and pays ten days later, from the
        // DaysFromClosing offset of 10 set in Books.AccountAsync.
        Assert.Equal((new DateTime(2026, 2, 15), new DateTime(2026, 2, 25), BillingCycleStatus.Open), (next!.ClosingDate, next.PaymentDate, next.Status));
        Assert.Null(future.BillingCycleId);
        // Only 100 + 40 reach the balance; the future 7 is left out of it and shows up as pending
        // financed instead.
        Assert.Equal(-140m, await b.BalanceAsync(card));
        Assert.Equal(7m, (await b.Cycles.GetPendingFinancedAsync(card))[Ars]);
    }

    [Fact]
    public void Closing_and_payment_dates_follow_the_card_schedule()
    {
        // The card closes on the second Sunday of the month and pays three business days after
        // closing.
        var card = new Account { ClosingScheduleType = ClosingScheduleType.NthWeekday, ClosingOrdinal = 2, ClosingWeekday = DayOfWeek.Sunday,
            PaymentScheduleType = PaymentScheduleType.BusinessDaysFromClosing, PaymentDaysOffset = 3 };
        Assert.Equal(new DateTime(2026, 3, 8), BillingCycleService.CalculateClosingDate(card, 2026, 3));
        // A Friday closing plus three business days skips the weekend: Monday, Tuesday, and then
        // Wednesday is the payment date.
        Assert.Equal(new DateTime(2026, 3, 11), BillingCycleService.CalculatePaymentDate(card, new DateTime(2026, 3, 6)));
        card.ClosingScheduleType = ClosingScheduleType.LastWeekday;
        card.PaymentScheduleType = PaymentScheduleType.FirstBusinessDayNextMonth;
        // The last Sunday of February falls on the 22nd; the first business day of the next month
        // skips a Sunday 1st and lands on Monday the 2nd.
        Assert.Equal(new DateTime(2026, 2, 22), BillingCycleService.CalculateClosingDate(card, 2026, 2));
        Assert.Equal(new DateTime(2026, 3, 2), BillingCycleService.CalculatePaymentDate(card, new DateTime(2026, 2, 22)));
        card.ClosingScheduleType = ClosingScheduleType.FixedDay;
        card.ClosingFixedDay = 31;
        // A fixed day of 31 is clamped to February's last day, the 28th.
        Assert.Equal(new DateTime(2026, 2, 28), BillingCycleService.CalculateClosingDate(card, 2026, 2));
        // A fixed payment day falls in the month after the closing, never before it.
        card.PaymentScheduleType = PaymentScheduleType.FixedDay;
        card.PaymentFixedDay = 8;
        // A closing on the 25th of December pays on the 8th of January of the following year.
        Assert.Equal(new DateTime(2027, 1, 8), BillingCycleService.CalculatePaymentDate(card, new DateTime(2026, 12, 25)));
    }

    [Fact]
    public async Task Close_pay_undo_and_reopen_follow_the_cycle_states_and_move_the_balances()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars, 10000m);
        var (card, cycle) = await b.CardAsync(Closing);
        await b.ExpenseAsync(card, Closing.AddDays(-5), 1000m);
        // The CycleActions flags switch with the state: the first two hold while the cycle is
        // open, the third and fourth once it is closed, and only the fifth once it is paid. Paying
        // a cycle that is still open is refused.
        Assert.Equal(new CycleActions(true, true, false, false, false), await b.Cycles.GetActionsAsync(cycle));
        await Assert.ThrowsAsync<InvalidOperationException>(() => PayAsync(b, cycle, bank, card, 1000m));

        await b.Cycles.CloseAsync(cycle.Id);
        Assert.Equal(new CycleActions(false, false, true, true, false), await b.Cycles.GetActionsAsync(cycle));
        // Once the cycle is closed, neither adding extra charges nor deleting the cycle is
        // allowed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Cycles.AddChargesAsync(cycle.Id, card.Id, b.UserId, [("Seguro", 5m, Ars, null)]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Cycles.DeleteOpenCycleAsync(cycle.Id));

        // Paying the full 1000 sets Paid on the same tracked cycle instance, so cycle.Status is
        // read without reloading. The bank goes from 10000 to 9000 and the card from -1000 to 0.
        await PayAsync(b, cycle, bank, card, 1000m);
        Assert.Equal(BillingCycleStatus.Paid, cycle.Status);
        Assert.Equal((9000m, 0m), (await b.BalanceAsync(bank), await b.BalanceAsync(card)));
        Assert.Equal(new CycleActions(false, false, false, false, true), await b.Cycles.GetActionsAsync(cycle));

        // Undo returns the cycle to Closed and restores both balances; a second undo throws
        // because the cycle is no longer paid.
        await b.Cycles.UndoPayAsync(cycle.Id);
        Assert.Equal(BillingCycleStatus.Closed, cycle.Status);
        Assert.Equal((10000m, -1000m), (await b.BalanceAsync(bank), await b.BalanceAsync(card)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Cycles.UndoPayAsync(cycle.Id));

        await b.Cycles.ReopenAsync(cycle.Id);
        Assert.Equal(BillingCycleStatus.Open, cycle.Status);
    }

    [Fact]
    public async Task Partial_payments_edits_and_an_excess_advanced_to_the_next_cycle()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars, 10000m);
        var (card, cycle) = await b.CardAsync(Closing);
        await b.ExpenseAsync(card, Closing.AddDays(-5), 1000m);
        await b.Cycles.CloseAsync(cycle.Id);

        // A 400 payment on a 1000 statement leaves 600 to pay and keeps the cycle Closed; the
        // overview's ToPay is this cycle.
        await PayAsync(b, cycle, bank, card, 400m);
        var overview = await b.Cycles.GetStatementOverviewAsync(card);
        Assert.Equal((cycle.Id, 600m, 400m, BillingCycleStatus.Closed), (overview.ToPay!.Id, overview.ToPayRemaining[Ars], overview.ToPayPaid[Ars], cycle.Status));
        var firstPayment = (await b.Cycles.GetPaymentsAsync(cycle)).Single().Transaction.Id;
        // Raising that existing payment to 1200, past the 1000 statement, is refused, whereas a
        // new payment's excess is carried forward below.
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Cycles.UpdatePaymentAsync(firstPayment, [(bank.Id, Ars, 1200m, card.Id, Ars, 1200m)], Closing.AddDays(5)));

        // Paying 700 against the 600 left pays the cycle and advances the excess 100 to another
        // cycle, the only one besides this one. That gives bank 10000 - 400 - 700 = 8900 and card
        // -1000 + 1100 = 100.
        await PayAsync(b, cycle, bank, card, 700m);
        Assert.Equal(BillingCycleStatus.Paid, cycle.Status);
        var next = (await b.Uow.BillingCycles.FindAsync(c => c.Id != cycle.Id)).Single();
        Assert.Equal(100m, (await b.Cycles.GetPaidByCurrencyAsync(next))[Ars]);
        Assert.Equal((8900m, 100m), (await b.BalanceAsync(bank), await b.BalanceAsync(card)));

        var secondPayment = (await b.Cycles.GetPaymentsAsync(cycle)).Single(p => p.Transaction.Id != firstPayment);
        // The second payment keeps its full 700 on the bank side but puts only 600 on this cycle's
        // card line.
        Assert.Equal((700m, 600m), (secondPayment.SourceLines.Single().Amount, secondPayment.CardLines.Single().Amount));
        // Deleting it undoes the advance too: the cycle is Closed again and nothing is paid on the
        // next cycle, so bank 10000 - 400 = 9600 and card -1000 + 400 = -600.
        await b.Cycles.DeletePaymentAsync(secondPayment.Transaction.Id);
        Assert.Equal(BillingCycleStatus.Closed, cycle.Status);
        Assert.Empty(await b.Cycles.GetPaidByCurrencyAsync(next));
        Assert.Equal((9600m, -600m), (await b.BalanceAsync(bank), await b.BalanceAsync(card)));

        // Raising the first payment to exactly 1000 is accepted and pays the cycle, leaving bank
        // 10000 - 1000 = 9000.
        await b.Cycles.UpdatePaymentAsync(firstPayment, [(bank.Id, Ars, 1000m, card.Id, Ars, 1000m)], Closing.AddDays(5));
        Assert.Equal(BillingCycleStatus.Paid, cycle.Status);
        Assert.Equal(9000m, await b.BalanceAsync(bank));
    }

    [Fact]
    public async Task A_transaction_in_a_closed_cycle_may_be_reclassified_but_not_change_its_amount()
    {
        using var b = new Books();
        var (card, cycle) = await b.CardAsync(Closing);
        var food = await b.CategoryAsync("Comida");
        var home = await b.CategoryAsync("Hogar");
        var tx = await b.ExpenseAsync(card, Closing.AddDays(-5), 1000m, food.Id);
        await b.Cycles.CloseAsync(cycle.Id);

        // Under a closed cycle a full edit is refused even with the same 1000, and a
        // reclassification that changes the total to 900 is refused as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Transactions.UpdateWithLinesAsync(
            tx.Id, tx.Date, "Gasto", null, null, [Line(card, 1000m, EntryType.Debit, food.Id)]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Transactions.UpdateClassificationAsync(
            tx.Id, "Gasto", null, null, [Line(card, 900m, EntryType.Debit, food.Id)]));
        // A split of 600 + 400 keeps the 1000 total, so it is accepted: the transaction gets two
        // lines and the cycle total stays at -1000.
        await b.Transactions.UpdateClassificationAsync(tx.Id, "Super", null, null,
            [Line(card, 600m, EntryType.Debit, food.Id), Line(card, 400m, EntryType.Debit, home.Id)]);

        Assert.Equal(2, (await b.Uow.TransactionLines.FindAsync(l => l.TransactionId == tx.Id)).Count());
        Assert.Equal(-1000m, (await b.Cycles.GetCycleTotalsByCurrencyAsync(cycle))[Ars]);
    }

    [Fact]
    public async Task Charges_assignment_and_deleting_an_open_cycle_change_what_it_holds()
    {
        using var b = new Books();
        var (card, cycle) = await b.CardAsync(Closing);
        var expense = await b.ExpenseAsync(card, Closing.AddDays(-5), 100m);
        // The 100 expense plus charges of 50 and 20 gives -170 for the cycle.
        await b.Cycles.AddChargesAsync(cycle.Id, card.Id, b.UserId, [("Seguro", 50m, Ars, null), ("Impuesto", 20m, Ars, null)]);
        Assert.Equal(-170m, (await b.Cycles.GetCycleTotalsByCurrencyAsync(cycle))[Ars]);

        // Taking the expense out of every cycle drops the total to -70 and moves its 100 to
        // pending financed.
        await b.Cycles.AssignTransactionToCycleAsync(expense.Id, null);
        Assert.Equal(-70m, (await b.Cycles.GetCycleTotalsByCurrencyAsync(cycle))[Ars]);
        Assert.Equal(100m, (await b.Cycles.GetPendingFinancedAsync(card))[Ars]);

        // Deleting the open cycle removes it and leaves all 170 pending financed.
        await b.Cycles.DeleteOpenCycleAsync(cycle.Id);
        Assert.Empty(await b.Uow.BillingCycles.FindAsync(c => c.CardAccountId == card.Id));
        Assert.Equal(170m, (await b.Cycles.GetPendingFinancedAsync(card))[Ars]);
    }

    [Fact]
    public async Task Installments_split_the_total_with_the_remainder_first_and_fall_in_consecutive_cycles()
    {
        using var b = new Books();
        var (card, cycle) = await b.CardAsync(Closing);
        var food = await b.CategoryAsync("Comida");
        var home = await b.CategoryAsync("Hogar");
        // A total of 100 in 3 installments, split 30/70 between two categories, starting five days
        // before closing.
        var (_, installments) = await b.InstallmentsAsync(card, 100m, 3, Closing.AddDays(-5), splits: [(food.Id, 30m), (home.Id, 70m)]);
        // Each close creates the following cycle, and the later installments land in those new
        // cycles, one per cycle.
        var second = await b.Cycles.CloseAndCreateNextAsync(cycle.Id);
        var third = await b.Cycles.CloseAndCreateNextAsync(second.Id);

        Assert.Equal([cycle.Id, second.Id, third.Id], installments.Select(t => t.BillingCycleId!.Value));
        Assert.Equal("Compra - cuota 3/3", installments[2].Description);
        var lines = (await b.Uow.TransactionLines.FindAsync(l => l.AccountId == card.Id)).ToLookup(l => l.TransactionId);
        // 100 / 3 = 33.33 with 0.01 left over, and the remainder goes to the first installment:
        // 33.34, 33.33, 33.33.
        Assert.Equal([33.34m, 33.33m, 33.33m], installments.Select(t => lines[t.Id].Sum(l => l.Amount)));
        // The first installment's 33.34 keeps the 30/70 proportion: the 30 share comes to 10.00
        // and the other category takes the remaining 23.34.
        Assert.Equal([10.00m, 23.34m], lines[installments[0].Id].OrderBy(l => l.Amount).Select(l => l.Amount));
        // The three installments add up to the full -100 on the card.
        Assert.Equal(-100m, await b.BalanceAsync(card));
    }

    [Fact]
    public async Task Deleting_installments_by_scope_refuses_closed_cycles_and_ends_the_plan_with_its_last()
    {
        using var b = new Books();
        var (card, cycle) = await b.CardAsync(Closing);
        // A total of 90 in 3 gives three installments of 30 each.
        var (plan, installments) = await b.InstallmentsAsync(card, 90m, 3, Closing.AddDays(-5));

        // ThisAndFuture from the second installment removes the second and third but keeps the
        // first and the plan.
        await b.Installments.DeleteAsync(installments[1].Id, InstallmentScope.ThisAndFuture);
        Assert.Equal([installments[0].Id], (await b.Uow.Transactions.FindAsync(t => t.InstallmentPlanId == plan.Id)).Select(t => t.Id));
        Assert.NotEmpty(await b.Uow.InstallmentPlans.FindAsync(p => p.Id == plan.Id));

        await b.Cycles.CloseAsync(cycle.Id);
        // With its cycle closed, the installment cannot be deleted. After reopening it can, and
        // removing the plan's last installment removes the plan too, leaving the card at 0.
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.Installments.DeleteAsync(installments[0].Id));
        await b.Cycles.ReopenAsync(cycle.Id);
        await b.Installments.DeleteAsync(installments[0].Id);
        Assert.Empty(await b.Uow.InstallmentPlans.FindAsync(p => p.Id == plan.Id));
        Assert.Equal(0m, await b.BalanceAsync(card));
    }

    [Fact]
    public async Task A_new_category_split_on_one_installment_is_copied_in_proportion_to_the_later_ones()
    {
        using var b = new Books();
        var (card, _) = await b.CardAsync(Closing);
        var food = await b.CategoryAsync("Comida");
        var home = await b.CategoryAsync("Hogar");
        var (_, installments) = await b.InstallmentsAsync(card, 90m, 3, Closing.AddDays(-5), food.Id);

        // The second installment's 30 is split into 10 for food and 20 for home.
        await b.Transactions.UpdateWithLinesAsync(installments[1].Id, installments[1].Date, installments[1].Description, null, null,
            [Line(card, 10m, EntryType.Debit, food.Id), Line(card, 20m, EntryType.Debit, home.Id)]);
        // None and ThisOnly copy the split to no other installment, so the third keeps its single
        // food line.
        Assert.Equal(0, await b.Transactions.ApplyCategoriesToInstallmentsAsync(installments[1].Id, InstallmentScope.None));
        Assert.Equal(0, await b.Transactions.ApplyCategoriesToInstallmentsAsync(installments[1].Id, InstallmentScope.ThisOnly));
        Assert.Equal(food.Id, Assert.Single(await b.Uow.TransactionLines.FindAsync(l => l.TransactionId == installments[2].Id)).CategoryId);
        // ThisAndFuture updates one installment, the third. With equal amounts of 30 the
        // proportion gives the same 10/20 split, and the earlier first installment keeps one line.
        Assert.Equal(1, await b.Transactions.ApplyCategoriesToInstallmentsAsync(installments[1].Id, InstallmentScope.ThisAndFuture));

        var split = (await b.Uow.TransactionLines.FindAsync(l => l.TransactionId == installments[2].Id)).ToDictionary(l => l.CategoryId!.Value, l => l.Amount);
        Assert.Equal(new Dictionary<Guid, decimal> { [food.Id] = 10m, [home.Id] = 20m }, split);
        Assert.Single(await b.Uow.TransactionLines.FindAsync(l => l.TransactionId == installments[0].Id));
    }

    /// <summary>
    /// One bank-to-card pair in Ars with equal amounts on both sides, dated five days after
    /// closing.
    /// </summary>
    private static Task PayAsync(Books b, BillingCycle cycle, Account bank, Account card, decimal amount) =>
        b.Cycles.PayAsync(cycle.Id, b.UserId, [(bank.Id, Ars, amount, card.Id, Ars, amount)], Closing.AddDays(5));
}
