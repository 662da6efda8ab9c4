/*
 * Tests TransactionForm's private rules by reflection: Set writes its private fields, Get reads
 * its private properties, Mode parses its nested FormMode enum, and BuildLines invokes its line
 * builder. Transfer fills one shared transfer state so that only the target currency varies
 * between cases. The last test instead renders the form through bUnit, deletes an expense through
 * the confirmation dialog and checks the account balance.
 */
using System.Collections;
using System.Reflection;
using Bunit;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Maui.Pages.Transactions;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Tests.Core;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;

namespace Lansanex.MyFinances.Tests.Screens;

/// <summary>
/// TransactionForm's own rules over its fields (the members its markup and SaveAsync rest on), read
/// through reflection since they are private to the component.
/// </summary>
public class TransactionFormRulesTests
{
    /// <summary>
    /// Only instance non-public members match these flags, so a member that became static or public
    /// would no longer be found.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    private static readonly Type Form = typeof(TransactionForm);
    /// <summary>
    /// These ids are only compared with each other and never reach a database, so fresh random
    /// values work.
    /// </summary>
    private static readonly Guid Ars = Guid.NewGuid(), Usd = Guid.NewGuid(), Bank = Guid.NewGuid(), Dollars = Guid.NewGuid();

    /// <summary>
    /// GetField returns null for a name that doesn't match, and the ! turns a renamed field into an
    /// exception at this call.
    /// </summary>
    private static void Set(object form, string field, object? value) => Form.GetField(field, Private)!.SetValue(form, value);
    private static T Get<T>(object form, string property) => (T)Form.GetProperty(property, Private)!.GetValue(form)!;
    /// <summary>
    /// FormMode is a private nested enum, so its value is parsed by name rather than written as a
    /// literal.
    /// </summary>
    private static object Mode(string name) => Enum.Parse(Form.GetNestedType("FormMode", BindingFlags.NonPublic)!, name);

    /// <summary>
    /// A transfer of 10000 ARS from Bank to Dollars with 10 typed as the target amount; whether
    /// that 10 is used depends on the target currency.
    /// </summary>
    private static TransactionForm Transfer(Guid targetCurrency)
    {
        var form = new TransactionForm();
        Set(form, "_mode", Mode("Transfer"));
        Set(form, "_accountId", Bank);
        Set(form, "_currencyId", Ars);
        Set(form, "_amount", 10000m);
        Set(form, "_targetAccountId", Dollars);
        Set(form, "_targetCurrencyId", targetCurrency);
        Set(form, "_targetAmount", 10m);
        return form;
    }

    private static List<TransactionLine> BuildLines(TransactionForm form) =>
        (List<TransactionLine>)Form.GetMethod("BuildLines", Private)!.Invoke(form, null)!;

    [Fact]
    public void Transfer_credits_the_target_amount_only_when_the_currency_differs()
    {
        // With a USD target the debit keeps the 10000 ARS and the credit takes the typed 10 USD.
        var lines = BuildLines(Transfer(Usd));
        Assert.True(Get<bool>(Transfer(Usd), "NeedsTargetAmount"));
        Assert.Equal((Bank, Ars, 10000m, EntryType.Debit), (lines[0].AccountId, lines[0].CurrencyId, lines[0].Amount, lines[0].EntryType));
        Assert.Equal((Dollars, Usd, 10m, EntryType.Credit), (lines[1].AccountId, lines[1].CurrencyId, lines[1].Amount, lines[1].EntryType));

        // With the same currency on both sides the typed 10 is ignored and the credit repeats the
        // 10000 debited.
        var same = Transfer(Ars);
        Assert.False(Get<bool>(same, "NeedsTargetAmount"));
        Assert.Equal(10000m, BuildLines(same)[1].Amount);
    }

    [Fact]
    public void Split_sums_its_rows_and_needs_categories_and_the_locked_total()
    {
        var form = new TransactionForm();
        Set(form, "_splitEnabled", true);
        // The row type is private, so rows are added through the non-generic IList view of the
        // form's list.
        var splits = (IList)Form.GetField("_splits", Private)!.GetValue(form)!;
        var rowType = Form.GetNestedType("CategorySplitRow", BindingFlags.NonPublic)!;
        foreach (var (category, amount) in new[] { ((Guid?)Guid.NewGuid(), 1000m), (null, 2000m) })
        {
            var row = Activator.CreateInstance(rowType)!;
            rowType.GetProperty("CategoryId")!.SetValue(row, category);
            rowType.GetProperty("Amount")!.SetValue(row, amount);
            splits.Add(row);
        }

        // The effective amount is the rows' sum, 1000 + 2000 = 3000, while one row still has no
        // category.
        Assert.Equal(3000m, Get<decimal>(form, "EffectiveAmount"));
        Assert.False(Get<bool>(form, "SplitValid"));

        rowType.GetProperty("CategoryId")!.SetValue(splits[1], Guid.NewGuid());
        Assert.True(Get<bool>(form, "SplitValid"));

        // In a closed cycle the split must keep the transaction's total.
        Set(form, "_splitAmountOverride", 3500m);
        // The override of 3500 no longer matches the 3000 the rows add up to, so the split fails
        // again.
        Assert.False(Get<bool>(form, "SplitValid"));
    }

    [Fact]
    public void An_account_that_transfers_only_with_its_parent_targets_only_the_parent()
    {
        var parent = new Account { Id = Guid.NewGuid() };
        var child = new Account { Id = Guid.NewGuid(), ParentAccountId = parent.Id, TransfersOnlyWithParent = true };
        var other = new Account { Id = Guid.NewGuid() };
        var form = new TransactionForm();
        Set(form, "_accounts", new List<Account> { parent, child, other });
        var allowed = Form.GetMethod("TargetAllowedForOrigin", Private)!;

        // From the child, only its parent is a valid target.
        Set(form, "_accountId", child.Id);
        Assert.True((bool)allowed.Invoke(form, [parent])!);
        Assert.False((bool)allowed.Invoke(form, [other])!);

        // From an unrelated account, the child is refused as a target while the parent stays
        // allowed.
        Set(form, "_accountId", other.Id);
        Assert.False((bool)allowed.Invoke(form, [child])!);
        Assert.True((bool)allowed.Invoke(form, [parent])!);
    }

    [Fact]
    public async Task Deleting_an_expense_from_its_edit_page_takes_it_out_of_the_balance()
    {
        using var b = new Books();
        // The opening balance of 2000 and the expense of 300 would leave 1700 if the deletion
        // failed.
        var bank = await b.AccountAsync("Banco", Books.Ars, 2000m);
        var tx = await b.ExpenseAsync(bank, new DateTime(2025, 3, 1), 300m);
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddSingleton<IUnitOfWork>(b.Uow);
        ctx.Services.AddSingleton(b.Transactions);
        ctx.Services.AddSingleton<IAuthService>(p => new AuthService(new ApiClient(new HttpClient()), p.GetRequiredService<IServiceScopeFactory>()));
        ctx.Services.AddScoped<NavigationFlowService>();
        // The dialog provider hosts the confirmation dialog that the delete button opens; without
        // it the dialog would never appear.
        var dialogs = ctx.Render<MudDialogProvider>();
        ctx.Render<MudPopoverProvider>();
        var cut = ctx.Render<TransactionForm>(p => p.Add(x => x.Id, tx.Id));

        // The click isn't awaited yet, since it waits on the dialog that is confirmed below.
        var done = cut.WaitForElement("button.mud-button-outlined-error").ClickAsync(new());
        dialogs.WaitForElement(".mud-dialog");
        await dialogs.FindAll("button").Last(x => x.TextContent.Trim() == "Borrar").ClickAsync(new());
        // The timeout turns a click that never completes into a failure.
        await done.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(2000m, await b.BalanceAsync(bank));
    }
}
