/*
 * Shows a MudBlazor dialog listing deposits that the paycheck service reports as linkable around a
 * receipt date, and closes with the chosen transaction's ID. On initialization it loads every
 * account and currency into dictionaries, then asks the service for deposits within the window.
 * Until all three loads finish, a spinner is rendered. The dictionaries are only read while
 * rendering each deposit row, to resolve account names and currency symbols. The render tree is
 * built by hand in code, with the content and action fragments passed to MudDialog as parameters.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;

namespace Lansanex.MyFinances.Maui.Pages.Paychecks;

/// <summary>
/// Diálogo para vincular el recibo a un Depósito ya registrado.
/// Lista los ingresos dentro de la ventana de 45 días
/// alrededor de la fecha de cobro y devuelve el ID del elegido.
/// </summary>
public class LinkDepositDialog : ComponentBase
{
    /// <summary>
    /// Day count passed to the service as the search window and also shown in the caption text.
    /// </summary>
    private const int WindowDays = 45;

    [Inject] private PaycheckService PaycheckService { get; set; } = null!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = null!;
    /// <summary>
    /// Falls back to today when the caller does not pass a date.
    /// </summary>
    [Parameter] public DateTime ReceiptDate { get; set; } = DateTime.Today;

    /// <summary>
    /// Starts true so the first render, which happens while OnInitializedAsync is still awaiting,
    /// shows the spinner instead of an empty-list alert.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Each deposit is paired with its lines, because the row text needs the lines' accounts and
    /// amounts.
    /// </summary>
    private IReadOnlyList<(Transaction Tx, IReadOnlyList<TransactionLine> Lines)> _deposits = [];
    private Dictionary<Guid, Account> _accounts = [];
    private Dictionary<Guid, Currency> _currencies = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Branches use distinct sequence numbers (0, 2–5, 6–13), so Blazor does not match frames from
    /// the spinner, alert and list states against each other when the state changes.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(0);
            builder.AddComponentParameter(1, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        // Reached only after loading has finished, so an empty result from the service shows the
        // info alert rather than an empty list.
        if (_deposits.Count == 0)
        {
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", Severity.Info);
            builder.AddComponentParameter(4, "Dense", true);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, "No hay ingresos sin vincular cerca del ");
                content.AddContent(1, ReceiptDate.ToString("dd/MM/yyyy"));
                content.AddContent(2, ".");
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.caption);
        builder.AddComponentParameter(8, "Color", Color.Secondary);
        builder.AddComponentParameter(9, "Class", "mb-2");
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, "Ingresos de los ");
            content.AddContent(1, WindowDays);
            content.AddContent(2, " días alrededor del ");
            content.AddContent(3, ReceiptDate.ToString("dd/MM/yyyy"));
            content.AddContent(4, ", del más cercano al más lejano.");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudList<Guid>>(11);
        builder.AddComponentParameter(12, "Dense", true);
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var d in _deposits)
            {
                // Each click callback captures the ID of its own row, so clicking a row returns
                // that deposit through DialogResult.Ok.
                var txId = d.Tx.Id;
                // The same sequence numbers repeat on every loop iteration.
                list.OpenComponent<MudListItem<Guid>>(0);
                list.AddComponentParameter(1, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Close(DialogResult.Ok(txId))));
                list.AddComponentParameter(2, "ChildContent", (RenderFragment)(item => RenderDeposit(item, d)));
                list.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderDeposit(RenderTreeBuilder builder, (Transaction Tx, IReadOnlyList<TransactionLine> Lines) d)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudStack>(0);
            row.AddComponentParameter(1, "Spacing", 0);
            row.AddComponentParameter(2, "Style", "min-width:0;");
            row.AddComponentParameter(3, "ChildContent", (RenderFragment)(info =>
            {
                info.OpenComponent<MudText>(0);
                info.AddComponentParameter(1, "Typo", Typo.body2);
                info.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(0, d.Tx.Description ?? "Ingreso")));
                info.CloseComponent();

                info.OpenComponent<MudText>(3);
                info.AddComponentParameter(4, "Typo", Typo.caption);
                info.AddComponentParameter(5, "Color", Color.Secondary);
                info.AddComponentParameter(6, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(0, d.Tx.Date.ToString("dd/MM/yyyy"));
                    text.AddContent(1, " · ");
                    text.AddContent(2, AccountsOf(d.Lines));
                }));
                info.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudText>(4);
            row.AddComponentParameter(5, "Typo", Typo.body2);
            row.AddComponentParameter(6, "Color", Color.Success);
            row.AddComponentParameter(7, "ChildContent", (RenderFragment)(text =>
                text.AddContent(0, AmountsOf(d.Lines))));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Cancel()));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancelar")));
        builder.CloseComponent();
    }

    /// <summary>
    /// The accounts and currencies must be loaded before _loading is cleared, because AccountsOf
    /// and AmountsOf look them up during the next render. ToDictionary throws if two entries share
    /// an Id.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _accounts = (await UnitOfWork.Accounts.GetAllAsync()).ToDictionary(a => a.Id);
        _currencies = (await UnitOfWork.Currencies.GetAllAsync()).ToDictionary(c => c.Id);
        _deposits = await PaycheckService.GetLinkableDepositsAsync(ReceiptDate, WindowDays);
        _loading = false;
    }

    /// <summary>
    /// Maps each line to its account name, using "-" when the account is not in the dictionary, and
    /// removes repeated names. Lines on Checking, Checking and Savings give "Checking / Savings".
    /// </summary>
    private string AccountsOf(IReadOnlyList<TransactionLine> lines) =>
        string.Join(" / ", lines.Select(l => _accounts.TryGetValue(l.AccountId, out var a) ? a.Name : "-").Distinct());

    /// <summary>
    /// Sums line amounts per currency and joins the totals with " + ". Lines of 100 and 50 in one
    /// currency and 20 in another give two parts: a total of 150 and a total of 20, each with its
    /// own symbol.
    /// </summary>
    private string AmountsOf(IReadOnlyList<TransactionLine> lines) =>
        string.Join(" + ", lines.GroupBy(l => l.CurrencyId).Select(g =>
        {
            // An unknown currency ID yields null, so the symbol falls back to "$" and the decimal
            // places fall back to 2.
            var cur = _currencies.GetValueOrDefault(g.Key);
            return (cur?.Symbol ?? "$") + " " + CurrencyFormatting.ToCurrencyString(g.Sum(l => l.Amount), cur?.DecimalPlaces ?? 2);
        }));

    /// <summary>
    /// Filled by the enclosing dialog instance. The click handlers dereference it with the
    /// null-forgiving operator.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
}
