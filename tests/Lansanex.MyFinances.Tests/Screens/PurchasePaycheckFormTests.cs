using Bunit;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Pages.Paychecks;
using Lansanex.MyFinances.Maui.Pages.Purchases;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Services.Attachments;
using Lansanex.MyFinances.Tests.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using static Lansanex.MyFinances.Tests.Core.Books;

namespace Lansanex.MyFinances.Tests.Screens;

/// <summary>Issue 25: the purchase and paycheck forms convert between the currencies of the purchase or receipt and of its accounts.</summary>
public class PurchasePaycheckFormTests
{
    /// <summary>A bUnit context with MudBlazor and the services the two forms inject, over <paramref name="b"/>'s space with 1 USD = 1000 ARS.</summary>
    private static async Task<BunitContext> Screens(Books b)
    {
        await new ExchangeRateService(b.Uow, b.Db).SetRateAsync(Usd, Ars, 1000m);
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddSingleton<IUnitOfWork>(b.Uow);
        ctx.Services.AddSingleton(new ExchangeRateService(b.Uow, b.Db));
        ctx.Services.AddSingleton(b.Transactions);
        ctx.Services.AddSingleton(b.Installments);
        ctx.Services.AddSingleton(b.Purchases);
        ctx.Services.AddSingleton(b.Paychecks);
        ctx.Services.AddSingleton(b.Attachments);
        ctx.Services.AddSingleton<IAuthService>(p => new AuthService(new ApiClient(new HttpClient()), p.GetRequiredService<IServiceScopeFactory>()));
        ctx.Services.AddSingleton(new AttachmentTransferClient(new HttpClient()));
        ctx.Services.AddSingleton<IImageProcessor, SkiaImageProcessor>();
        ctx.Services.AddSingleton<AttachmentFileCache>();
        ctx.Services.AddSingleton<AttachmentCaptureService>();
        ctx.Services.AddSingleton<AttachmentSourcePicker>();
        ctx.Services.AddScoped<NavigationFlowService>();
        return ctx;
    }

    /// <summary>The input of the <paramref name="nth"/> field whose label starts with <paramref name="label"/>.</summary>
    private static AngleSharp.Dom.IElement Input(IRenderedComponent<IComponent> cut, string label, int nth = 0) =>
        cut.FindAll(".mud-input-control").Where(c => c.QuerySelector("label")?.TextContent.Trim().StartsWith(label) == true)
            .ElementAt(nth).QuerySelector("input")!;

    /// <summary>Opens the <paramref name="nth"/> searchable select labelled <paramref name="label"/> and picks <paramref name="option"/>.</summary>
    private static async Task Pick(IRenderedComponent<IComponent> cut, string label, string option, int nth = 0)
    {
        await cut.FindAll(".ss-trigger").Where(t => t.QuerySelector(".ss-label")?.TextContent.Trim() == label).ElementAt(nth).ClickAsync(new());
        await cut.FindAll(".ss-item").First(i => i.TextContent.Contains(option)).ClickAsync(new());
    }

    private static string Shown(IRenderedComponent<IComponent> cut, string label) =>
        cut.FindAll(".ss-trigger").Single(t => t.QuerySelector(".ss-label")?.TextContent.Trim() == label).TextContent;

    [Fact]
    public async Task PurchaseForm_pays_a_mixed_account_in_the_purchase_currency_and_converts_each_new_total()
    {
        using var b = new Books();
        await b.AccountAsync("Caja", Ars);
        await b.AccountAsync("Dolares", Usd);
        var mixed = await b.AccountAsync("Banco Mixto", Usd);
        await b.Uow.AccountCurrencies.AddAsync(new AccountCurrency { AccountId = mixed.Id, CurrencyId = Ars });
        await b.Uow.SaveChangesAsync();
        await using var ctx = await Screens(b);
        IRenderedComponent<IComponent> cut = ctx.Render<PurchaseForm>();

        // The purchase currency, not chosen by hand, follows the account's primary one, and so does the payment.
        cut.FindAll("button").First(x => x.TextContent.Contains("Efectivo / Débito")).Click();
        await Pick(cut, "Cuenta *", "Banco Mixto");
        Assert.Contains("USD", Shown(cut, "Moneda de la compra *"));
        Assert.Contains("USD", Shown(cut, "Moneda de pago *"));
        Assert.DoesNotContain("Monto que sale de la cuenta", cut.Markup);

        // A purchase in ARS paid from the USD account: each item amount typed afterwards is converted.
        await Pick(cut, "Moneda de la compra *", "ARS");
        await Pick(cut, "Cuenta *", "Dolares");
        Input(cut, "Monto").Change("150000");
        Assert.Equal("150.00", Input(cut, "Monto que sale de la cuenta").GetAttribute("value"));
        Input(cut, "Monto").Change("200000");
        Assert.Equal("200.00", Input(cut, "Monto que sale de la cuenta").GetAttribute("value"));
    }

    [Fact]
    public async Task PaycheckForm_asks_a_lone_foreign_destination_its_amount_and_reprices_equivalents_with_the_receipt_currency()
    {
        using var b = new Books();
        await b.AccountAsync("Caja", Ars);
        await b.AccountAsync("Dolares", Usd);
        await using var ctx = await Screens(b);
        IRenderedComponent<IComponent> cut = ctx.Render<PaycheckForm>();

        // The only destination is in USD for an ARS receipt: its amount is typed and saved.
        Input(cut, "Descripción").Change("Sueldo");
        Input(cut, "Monto").Change("1000000");
        await Pick(cut, "Cuenta *", "Dolares");
        Input(cut, "Monto", 1).Change("1000");
        await cut.FindAll("button").Last(x => x.TextContent.Contains("Guardar")).ClickAsync(new());
        var saved = Assert.Single(await b.Paychecks.GetRecentAsync());
        var allocation = Assert.Single((await b.Paychecks.GetByIdAsync(saved.Id))!.Allocations);
        Assert.Equal((Usd, 1000m, 1000000m), (allocation.CurrencyId, allocation.Amount, allocation.SettledAmount));

        // Two destinations, then the receipt turns to USD: the ARS one is worth its amount in USD.
        cut = ctx.Render<PaycheckForm>();
        Input(cut, "Monto").Change("1000000");
        await Pick(cut, "Cuenta *", "Caja");
        cut.FindAll("button").First(x => x.TextContent.Contains("Agregar otro destino")).Click();
        await Pick(cut, "Cuenta *", "Dolares", 1);
        Input(cut, "Monto", 1).Change("900000");
        Input(cut, "Monto", 2).Change("100");
        await Pick(cut, "Moneda del recibo *", "USD");
        Assert.Equal("900.00", Assert.Single(cut.FindAll(".mud-input-control"), c => c.TextContent.Contains("Equivalente en")).QuerySelector("input")!.GetAttribute("value"));
    }
}
