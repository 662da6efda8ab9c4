/*
 * Checks TransactionList's filters against five debits of 10 on one account, dated relative to
 * today. A view state given to the list presets the category filter to a parent category, and
 * toggling the "Futuras" chip then narrows the period.
 */
using Bunit;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Maui.Pages.Transactions;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Tests.Core;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using static Lansanex.MyFinances.Tests.Core.Books;

namespace Lansanex.MyFinances.Tests.Screens;

/// <summary>Issue 15: /transactions filters by a category with its subcategories, and by the period preset with or without future dates.</summary>
public class TransactionListTests
{
    [Fact]
    public async Task A_parent_category_matches_its_subcategories_and_Futuras_off_ends_the_rolling_month_today()
    {
        using var b = new Books();
        var bank = await b.AccountAsync("Banco", Ars);
        var pets = await b.CategoryAsync("Mascotas");
        var vet = await b.CategoryAsync("Veterinaria", parent: pets.Id);
        var food = await b.CategoryAsync("Comida");
        var today = DateTime.Today;
        // Each spend is a 10 debit on the bank, offset by a number of days from today and tagged
        // with a category.
        Task<Transaction> SpendAsync(int days, string what, Guid category) => b.MoveAsync(today.AddDays(days), what, Line(bank, 10m, EntryType.Debit, category));
        await SpendAsync(-3, "Vacuna", vet.Id);
        await SpendAsync(-2, "Alimento", pets.Id);
        await SpendAsync(-1, "Super", food.Id);
        await SpendAsync(5, "Control", vet.Id);
        // Sixty days back falls outside the period the list shows, so this row never appears.
        await SpendAsync(-60, "Castración", vet.Id);

        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddSingleton<IUnitOfWork>(b.Uow);
        // Filtering on the parent category also brings in its Veterinaria subcategory but leaves
        // out Comida.
        ctx.Services.AddSingleton(new TransactionListViewState { FilterCategoryId = pets.Id });
        var cut = ctx.Render<TransactionList>();
        // The second cell of each row holds the description.
        string[] Rows() => [.. cut.FindAll("tbody tr").Select(r => r.Children[1].TextContent)];

        // The future Control row comes first because rows are ordered newest first.
        cut.WaitForAssertion(() => Assert.Equal(["Control", "Alimento", "Vacuna"], Rows()));
        cut.FindAll(".mud-chip").Single(c => c.TextContent.Trim() == "Futuras").Click();
        // With Futuras off the future-dated Control row drops out, while the past rows stay.
        cut.WaitForAssertion(() => Assert.Equal(["Alimento", "Vacuna"], Rows()));
    }
}
