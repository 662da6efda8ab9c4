/*
 * Renders the catalog screens with bUnit and MudBlazor over one `Books` unit of work, and tests
 * the institution and payee edit models directly. `Screens` builds the context each screen test
 * uses. `SaveCurrencyAsync`, `Chip` and `ArchiveAsync` drive the markup through CSS classes, input
 * positions and the Spanish texts of buttons, chips and dialogs, so any change to those labels or
 * layouts breaks them. Since the screens write through the same unit of work the test holds,
 * assertions can read either the entities already in hand or fresh queries. Archive and delete
 * flows are started by a click whose task is awaited only after the confirmation dialog, if any,
 * has been answered.
 */
using IElement = AngleSharp.Dom.IElement;
using Bunit;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Maui.Pages.Accounts;
using Lansanex.MyFinances.Maui.Pages.Institutions;
using Lansanex.MyFinances.Maui.Pages.Payees;
using Lansanex.MyFinances.Maui.Pages.Settings;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Tests.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;

namespace Lansanex.MyFinances.Tests.Screens;

/// <summary>Categories, currencies, institutions and payees: the rules their screens rest on.</summary>
public class CatalogTests
{
    /// <summary>A bUnit context with MudBlazor and the services the catalog screens inject, over <paramref name="b"/>'s space.</summary>
    private static BunitContext Screens(Books b)
    {
        var ctx = new BunitContext();
        // Loose mode makes unplanned JavaScript calls from MudBlazor components return defaults
        // instead of failing the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        // The books' own unit of work is shared, so whatever a screen saves is visible to the
        // test's queries and entity instances.
        ctx.Services.AddSingleton<IUnitOfWork>(b.Uow);
        // The list view states are singletons, so filter choices live as long as the context
        // across renders in one test.
        ctx.Services.AddSingleton<CategoryListViewState>();
        ctx.Services.AddSingleton<AccountListViewState>();
        ctx.Services.AddSingleton<InstitutionListViewState>();
        ctx.Services.AddSingleton<PayeeListViewState>();
        ctx.Services.AddSingleton(b.Accounts);
        // The auth service is built over a plain `HttpClient` and the container's scope factory.
        ctx.Services.AddSingleton<IAuthService>(p => new AuthService(new ApiClient(new HttpClient()), p.GetRequiredService<IServiceScopeFactory>()));
        ctx.Services.AddScoped<NavigationFlowService>();
        return ctx;
    }

    /// <summary>
    /// Fills the currency form by position: code, name ("Moneda " plus the code), symbol, and
    /// decimals in the last input. It then clicks the last "Guardar" button. It returns the first
    /// alert's text, or "" when no alert shows, so "" stands for a save without error.
    /// </summary>
    private static async Task<string> SaveCurrencyAsync(BunitContext ctx, string code, int decimals = 2)
    {
        var cut = ctx.Render<CurrencyForm>();
        var inputs = cut.FindAll("input");
        inputs[0].Change(code);
        // Each input is looked up again after the previous change has re-rendered the form.
        cut.FindAll("input")[1].Change("Moneda " + code);
        cut.FindAll("input")[2].Change("$");
        cut.FindAll("input").Last().Change(decimals.ToString());
        await cut.FindAll("button").Last(x => x.TextContent.Contains("Guardar")).ClickAsync(new());
        return cut.FindAll(".mud-alert").Select(a => a.TextContent.Trim()).FirstOrDefault() ?? "";
    }

    [Fact]
    public async Task CurrencyForm_saves_a_new_code_and_refuses_it_again()
    {
        using var b = new Books();
        await using var ctx = Screens(b);

        // The leading space is trimmed and the code is uppercased: " sol" is stored as SOL with 8
        // decimals.
        Assert.Equal("", await SaveCurrencyAsync(ctx, " sol", 8));
        var sol = Assert.Single(await b.Uow.Currencies.FindAsync(c => c.Code == "SOL"));
        Assert.Equal(8, sol.DecimalPlaces);

        // A second "Sol" matches the active SOL regardless of case. It is refused, and no second
        // row is written.
        Assert.Equal("Ya existe una moneda activa con codigo \"SOL\".", await SaveCurrencyAsync(ctx, "Sol"));
        Assert.Single(await b.Uow.Currencies.FindAsync(c => c.Code == "SOL"));
    }

    /// <summary>
    /// Codes are matched regardless of case against archived and deleted currencies too, each with
    /// its own message.
    /// </summary>
    [Fact]
    public async Task CurrencyForm_names_an_archived_or_deleted_currency_with_the_code()
    {
        using var b = new Books();
        await b.Uow.Currencies.AddAsync(new Currency { Code = "ETH", Name = "Ethereum", Symbol = "E", IsActive = false });
        await b.Uow.Currencies.AddAsync(new Currency { Code = "DOGE", Name = "Doge", Symbol = "D", IsDeleted = true });
        await b.Uow.SaveChangesAsync();
        await using var ctx = Screens(b);

        Assert.Equal("Ya existe una moneda archivada con codigo \"ETH\". Reactivala desde Configuracion.", await SaveCurrencyAsync(ctx, "eth"));
        Assert.Equal("Ya existio una moneda con codigo \"DOGE\" (eliminada).", await SaveCurrencyAsync(ctx, "doge"));
    }

    [Fact]
    public async Task CategoryList_archives_after_confirming_and_deletes_only_an_unused_childless_category()
    {
        using var b = new Books();
        var pets = await b.CategoryAsync("Mascotas");
        // Veterinaria is a child of Mascotas and gets one movement, so neither can be deleted
        // later. Regalos stays unused and childless.
        var vet = await b.CategoryAsync("Veterinaria", group: null, parent: pets.Id);
        var gifts = await b.CategoryAsync("Regalos");
        await b.ExpenseAsync(await b.AccountAsync("Caja", Books.Ars), new DateTime(2025, 3, 1), 100m, vet.Id);
        await using var ctx = Screens(b);
        var dialogs = ctx.Render<MudDialogProvider>();
        var cut = ctx.Render<CategoryList>();

        // Expects exactly one row containing the name; `Single` throws if a name appears in more
        // than one row.
        IElement Row(string name) => cut.FindAll(".cat-row").Single(r => r.TextContent.Contains(name));
        // Clicks the first element matching the selector in a row. With a confirm label it answers
        // the dialog with that button; with null, no dialog is expected. It then waits up to 10
        // seconds for the click to finish.
        async Task ActAsync(string name, string selector, string? confirm)
        {
            // The click task is not awaited here, because its handler does not finish until the
            // dialog is answered.
            var done = Row(name).QuerySelectorAll(selector)[0].ClickAsync(new());
            if (confirm is not null)
            {
                dialogs.WaitForElement(".mud-dialog");
                await dialogs.FindAll("button").Last(x => x.TextContent.Trim() == confirm).ClickAsync(new());
            }
            await done.WaitAsync(TimeSpan.FromSeconds(10));
        }

        foreach (var name in new[] { "Veterinaria", "Mascotas", "Regalos" })
            await ActAsync(name, "button[title=Archivar]", "Archivar");
        // The entity instances already show the archive, because the screen saved them through the
        // same unit of work.
        Assert.All(new[] { pets, vet, gifts }, c => Assert.False(c.IsActive));

        // Archived rows show only with the filter on, with Reactivar and then the delete button.
        cut.FindAll(".mud-chip").First(c => c.TextContent.Contains("Mostrar archivadas (3)")).Click();
        // On archived rows the second button deletes. The first two deletions are refused at once
        // with a snackbar and no dialog. Regalos asks for confirmation and is deleted.
        await ActAsync("Veterinaria", "button:nth-of-type(2)", null);
        await ActAsync("Mascotas", "button:nth-of-type(2)", null);
        await ActAsync("Regalos", "button:nth-of-type(2)", "Borrar");
        var snacks = ctx.Services.GetRequiredService<ISnackbar>().ShownSnackbars.Select(s => s.Message).ToList();
        Assert.Contains("No se puede borrar \"Veterinaria\": tiene 1 movimiento(s).", snacks);
        Assert.Contains("Elimina o archiva las subcategorias antes de borrar esta.", snacks);
        Assert.False(vet.IsDeleted);
        Assert.False(pets.IsDeleted);
        Assert.True(gifts.IsDeleted);

        // After the failed deletion, Mascotas is still archived and can be brought back.
        await ActAsync("Mascotas", "button[title=Reactivar]", null);
        Assert.True(pets.IsActive);
    }

    /// <summary>Clicks the filter chip whose text starts with <paramref name="label"/>.</summary>
    private static void Chip(IRenderedComponent<IComponent> cut, string label) =>
        cut.FindAll(".mud-chip").First(c => c.TextContent.Trim().StartsWith(label)).Click();

    /// <summary>Archives the list row holding <paramref name="name"/> through its button and the confirmation.</summary>
    private static async Task ArchiveAsync(IRenderedComponent<IComponent> cut, IRenderedComponent<MudDialogProvider> dialogs, string name)
    {
        // Rows here are `.mud-list-item` elements. The click is awaited only after the dialog's
        // "Archivar" is pressed.
        var done = cut.FindAll(".mud-list-item").Single(r => r.TextContent.Contains(name)).QuerySelector("button[title=Archivar]")!.ClickAsync(new());
        dialogs.WaitForElement(".mud-dialog");
        await dialogs.FindAll("button").Last(x => x.TextContent.Trim() == "Archivar").ClickAsync(new());
        await done.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// With no chip every account shows, and ARS narrows the list to the two ARS accounts. Choosing
    /// Favoritas and then also No favoritas selects both values, so the favourite filter passes all
    /// again and only the ARS choice narrows the list.
    /// </summary>
    [Fact]
    public async Task AccountList_shows_all_with_no_chip_narrows_by_each_chosen_set_and_both_favourite_values_pass_all()
    {
        using var b = new Books();
        await b.AccountAsync("Caja", Books.Ars);
        await b.AccountAsync("Dólares", Books.Usd);
        var visa = await b.AccountAsync("Visa", Books.Ars, type: AccountType.CreditCard);
        visa.IsFavorite = true;
        await b.Uow.SaveChangesAsync();
        await using var ctx = Screens(b);
        IRenderedComponent<IComponent> cut = ctx.Render<AccountList>();
        string[] Names() => cut.FindAll("td:first-child").Select(td => td.TextContent.Trim()).ToArray();

        // The list loads asynchronously, so the first check retries until the rows appear.
        cut.WaitForAssertion(() => Assert.Equal(["Caja", "Dólares", "Visa"], Names()));
        Chip(cut, "ARS (2)");
        Assert.Equal(["Caja", "Visa"], Names());
        Chip(cut, "Favoritas (1)");
        Assert.Equal(["Visa"], Names());
        Chip(cut, "No favoritas (2)");
        Assert.Equal(["Caja", "Visa"], Names());
    }

    [Fact]
    public async Task InstitutionList_narrows_to_the_chosen_types_and_archives_after_confirming()
    {
        using var b = new Books();
        await new InstitutionEditModel { Name = "Galicia", Type = InstitutionType.Bank }.CreateAsync(b.Uow);
        await new InstitutionEditModel { Name = "Ualá", Type = InstitutionType.VirtualWallet }.CreateAsync(b.Uow);
        var nacion = await new InstitutionEditModel { Name = "Nación", Type = InstitutionType.Bank }.CreateAsync(b.Uow);
        await using var ctx = Screens(b);
        var dialogs = ctx.Render<MudDialogProvider>();
        IRenderedComponent<IComponent> cut = ctx.Render<InstitutionList>();
        // Empty paragraphs inside list items are skipped, leaving only the names.
        string[] Names() => cut.FindAll(".mud-list-item p").Select(p => p.TextContent.Trim()).Where(t => t != "").ToArray();

        Assert.Equal(["Galicia", "Nación", "Ualá"], Names());
        Chip(cut, "Banco (2)");
        Assert.Equal(["Galicia", "Nación"], Names());
        // Once archived, Nación leaves the visible list, and the archived chip shows a count of 1.
        await ArchiveAsync(cut, dialogs, "Nación");
        Assert.False(nacion.IsActive);
        Assert.Equal(["Galicia"], Names());
        Assert.Contains(cut.FindAll(".mud-chip"), c => c.TextContent.Trim() == "Mostrar archivadas (1)");
    }

    [Fact]
    public async Task PayeeList_narrows_to_the_chosen_types_and_favourites_and_archives_after_confirming()
    {
        using var b = new Books();
        await b.PayeeAsync("Kiosco");
        var juan = new Payee { DisplayName = "Juan", Type = PayeeType.Person, IsFavorite = true };
        await b.Uow.Payees.AddAsync(juan);
        await b.Uow.Payees.AddAsync(new Payee { DisplayName = "Ana", Type = PayeeType.Person });
        await b.Uow.SaveChangesAsync();
        await using var ctx = Screens(b);
        var dialogs = ctx.Render<MudDialogProvider>();
        IRenderedComponent<IComponent> cut = ctx.Render<PayeeList>();
        string[] Names() => cut.FindAll(".mud-list-item p").Select(p => p.TextContent.Trim()).Where(t => t != "").ToArray();

        // The expected order puts the favourite Juan ahead of Ana and Kiosco.
        Assert.Equal(["Juan", "Ana", "Kiosco"], Names());
        Chip(cut, "Persona (2)");
        Assert.Equal(["Juan", "Ana"], Names());
        Chip(cut, "Solo favoritos (1)");
        Assert.Equal(["Juan"], Names());
        // With Persona and Solo favoritos both on, archiving Juan leaves nothing visible.
        await ArchiveAsync(cut, dialogs, "Juan");
        Assert.False(juan.IsActive);
        Assert.Empty(Names());
        Assert.Contains(cut.FindAll(".mud-chip"), c => c.TextContent.Trim() == "Mostrar archivados (1)");
    }

    [Fact]
    public async Task InstitutionEditModel_creates_finds_the_same_name_and_updates()
    {
        using var b = new Books();
        // The name is trimmed on create, and a new institution starts active.
        var model = new InstitutionEditModel { Name = "  Banco Nación ", Type = InstitutionType.Bank, Color = "#2E7D32" };
        var created = await model.CreateAsync(b.Uow);
        Assert.Equal(("Banco Nación", "#2E7D32", true), (created.Name, created.Color, created.IsActive));

        // The same-name lookup ignores case and accents: "banco nacion" finds "Banco Nación".
        // `excludeId` leaves the row itself out, so editing it does not clash with its own name.
        var again = new InstitutionEditModel { Name = "banco nacion" };
        Assert.Equal(created.Id, (await again.FindSameNameAsync(b.Uow))?.Id);
        Assert.Null(await again.FindSameNameAsync(b.Uow, excludeId: created.Id));

        var edit = InstitutionEditModel.FromInstitution(created);
        edit.Color = "#C62828";
        Assert.Equal("#C62828", (await edit.UpdateAsync(b.Uow, created.Id))?.Color);
    }

    [Fact]
    public async Task InstitutionEditModel_refuses_a_blank_name_prefers_an_active_match_and_misses_a_gone_row()
    {
        using var b = new Books();
        Assert.Equal("El nombre es obligatorio.", new InstitutionEditModel { Name = "  " }.Validate());
        var archived = await new InstitutionEditModel { Name = "Ualá" }.CreateAsync(b.Uow);
        archived.IsActive = false;
        await b.Uow.SaveChangesAsync();
        // While the archived "Ualá" is the only match it is returned. Once an active one exists,
        // the active one wins.
        Assert.Equal(archived.Id, (await new InstitutionEditModel { Name = "UALÁ" }.FindSameNameAsync(b.Uow))?.Id);
        var active = await new InstitutionEditModel { Name = "Ualá" }.CreateAsync(b.Uow);
        Assert.Equal(active.Id, (await new InstitutionEditModel { Name = "uala" }.FindSameNameAsync(b.Uow))?.Id);

        // Updating an id that no longer exists returns null instead of throwing.
        Assert.Null(await new InstitutionEditModel { Name = "X" }.UpdateAsync(b.Uow, Guid.NewGuid()));
    }

    [Fact]
    public async Task PayeeEditModel_keeps_aliases_and_replaces_them_on_update()
    {
        using var b = new Books();
        var model = new PayeeEditModel { DisplayName = "Carrefour", Type = PayeeType.Business };
        // Each `AddAlias` call adds an empty alias entry. The first keeps the default `Other` type
        // and has its spaces trimmed on save.
        model.AddAlias();
        model.AddAlias();
        model.Aliases[0].Name = " INC SA ";
        model.Aliases[1].Name = "CARREFOUR EXPRESS 44";
        model.Aliases[1].AliasType = AliasType.StatementName;
        var payee = await model.CreateAsync(b.Uow);

        var loaded = await PayeeEditModel.FromPayeeAsync(b.Uow, payee);
        Assert.Equal([("CARREFOUR EXPRESS 44", AliasType.StatementName), ("INC SA", AliasType.Other)],
            loaded.Aliases.Select(a => (a.Name, a.AliasType)).OrderBy(a => a.Name));

        // The load order of aliases is not fixed, so only the count of aliases left after the
        // update is checked.
        loaded.Aliases.RemoveAt(0);
        loaded.DisplayName = "Carrefour Market";
        Assert.Equal("Carrefour Market", (await loaded.UpdateAsync(b.Uow, payee.Id))?.DisplayName);
        var kept = await b.Uow.PayeeAliases.FindAsync(a => a.PayeeId == payee.Id);
        Assert.Single(kept);
    }

    [Fact]
    public async Task PayeeEditModel_refuses_blank_names_and_aliases_and_misses_a_gone_payee()
    {
        using var b = new Books();
        Assert.Equal("El nombre es obligatorio.", new PayeeEditModel().Validate());
        var model = new PayeeEditModel { DisplayName = "Kiosco" };
        model.AddAlias();
        // An alias added but left blank blocks validation even when the name is filled.
        Assert.Equal("Completá el texto de cada nombre alternativo o eliminá los vacíos.", model.Validate());

        Assert.Null(await new PayeeEditModel { DisplayName = "Kiosco" }.UpdateAsync(b.Uow, Guid.NewGuid()));
    }
}
