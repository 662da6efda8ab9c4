/*
 * Blazor page that records a payment against one purchase, or edits an existing single-line debit
 * payment of it when a second route id is given. OnInitializedAsync loads the purchase, checks
 * that the current user created it, and sums the purchase's other debit payment lines to get the
 * amount already paid and the amount still pending. It then either loads the payment being edited
 * or picks a default account, currency and amount. The change handlers keep the account, its
 * currencies, the payment amount and its purchase-currency equivalent consistent through
 * ExchangeRateService, and BuildRenderTree draws the form from those fields. SaveAsync validates
 * the form and then updates the payment, creates an installment plan, or creates a one-line
 * transaction, after which it stops change tracking and calls Flow.Done.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Purchases;

/// <summary>
/// Pago puntual sobre una compra (Id + modo edicion con PaymentId).
/// Por defecto cobra el saldo pendiente de la compra.
/// </summary>
[Route("/purchases/{Id:guid}/pay")]
[Route("/purchases/{Id:guid}/pay/{PaymentId:guid}")]
public class PurchasePay : ComponentBase
{
    /// <summary>
    /// Purchase id from the route; it filters the purchase's existing payments and is written as
    /// PurchaseId on every payment created here.
    /// </summary>
    [Parameter] public Guid Id { get; set; }
    /// <summary>null = registrar pago nuevo; con valor = editar ese pago (Id del Transaction).</summary>
    [Parameter] public Guid? PaymentId { get; set; }

    /// <summary>
    /// Edit mode depends only on whether the second route segment is present. It switches the
    /// titles and labels, hides the installment controls, keeps stored amounts when the currency is
    /// unchanged, and sends SaveAsync to UpdatePaymentAsync.
    /// </summary>
    private bool IsEdit => PaymentId.HasValue;

    /// <summary>
    /// Evita apilar la compra ya abierta encima (al Registrar desde su detalle,
    /// al Cancelar/Guardar el pop vuelve directo) y, si es una entrada vieja
    /// consecutiva del stack, la deja como tope.
    /// </summary>
    private void OpenPurchase()
    {
        // Base route with no query string; the same value is used for the stack comparison and for
        // ReplaceWith.
        var purchaseUri = $"/purchases/{Id}";

        // El stack guarda la URI exacta con que se abrio (puede venir con
        // ?status=...), por eso no se usa PeekIs sobre la ruta base.
        var stack = Flow.Stack;
        // stack[^2] is the entry just below this page, and the Count check keeps that index valid.
        // Only the part before '?' is compared, so an entry such as "/purchases/{Id}?status=x"
        // still matches this purchase.
        if (stack.Count >= 2 &&
            stack[^2].Split('?')[0].Equals(purchaseUri, StringComparison.OrdinalIgnoreCase))
        {
            // The purchase detail is already the next entry, so Done is called instead of pushing
            // another copy of it.
            Flow.Done();
            return;
        }

        // Otherwise this page's entry is handed to ReplaceWith with the base purchase route.
        Flow.ReplaceWith(purchaseUri);
    }

    /// <summary>
    /// The framework sets injected properties before OnInitializedAsync runs; default! only
    /// silences the nullable warning.
    /// </summary>
    [Inject] private IAuthService AuthService { get; set; } = default!;
    [Inject] private NavigationFlowService Flow { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ExchangeRateService ExchangeRateService { get; set; } = default!;
    [Inject] private TransactionService TransactionService { get; set; } = default!;
    [Inject] private InstallmentService InstallmentService { get; set; } = default!;
    [Inject] private PurchaseService PurchaseService { get; set; } = default!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = default!;

    /// <summary>
    /// The method decides which accounts the selector lists: CashDebit excludes credit cards and
    /// accounts flagged TransfersOnlyWithParent, while CreditCard lists only credit cards and is
    /// the only method that offers installments.
    /// </summary>
    private enum PaymentMethod { CashDebit, CreditCard }

    /// <summary>
    /// Shortcut installment counts shown as buttons; any other count goes through the numeric
    /// field, which is limited to 1 to 48.
    /// </summary>
    private static readonly int[] QuickInstallmentCounts = [1, 3, 6, 12];

    /// <summary>
    /// Starts true so the first render shows only the header and a spinner until initialization
    /// sets it to false.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// An empty string means no error alert is drawn; SaveAsync clears it before validating again.
    /// </summary>
    private string _error = string.Empty;
    private string? _payeeName;
    private DateTime? _date;
    private decimal _amount;
    private decimal _alreadyPaid;          // sum ya cobrado (lineas debit con purchase_id=Id)
    private decimal _remaining;            // max(0, total - alreadyPaid) para el default
    /// <summary>
    /// Payment expressed in the purchase currency. It mirrors _amount when both currencies match,
    /// and it is stored as SettledAmount only when they differ.
    /// </summary>
    private decimal _purchaseCurrencyAmount;
    /// <summary>
    /// Currency of the payment line; comparing it with the purchase currency decides
    /// NeedsExchangeRate.
    /// </summary>
    private Guid? _paymentCurrencyId;
    private PaymentMethod _paymentMethod = PaymentMethod.CashDebit;
    private Guid? _paymentAccountId;
    /// <summary>
    /// Currencies configured for the selected account; the currency selector is drawn only when
    /// there is more than one.
    /// </summary>
    private List<AccountCurrency> _paymentAccountCurrencies = [];
    private DateTime? _firstInstallmentDate;
    private int _installmentCount = 1;
    private List<Account> _accounts = [];
    private List<Currency> _currencies = [];
    private Dictionary<Guid, Institution> _institutionsById = [];
    /// <summary>
    /// Set only in edit mode; UpdatePaymentAsync reuses its Id, Description and Notes.
    /// </summary>
    private Transaction? _editingPayment;
    private Purchase? _purchase;
    /// <summary>
    /// Handle returned by Flow.TrackChanges; it is disposed after a successful save, just before
    /// Done.
    /// </summary>
    private IDisposable? _changes;

    /// <summary>
    /// Builds the markup by hand with constant sequence numbers per call site. The title and back
    /// header are always drawn, then a spinner while loading, an error with a back button when no
    /// purchase was found, or else the form.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, (IsEdit ? "Editar pago" : "Registrar pago") + " — My Finances")));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(3);
        builder.AddAttribute(4, "Row", true);
        builder.AddAttribute(5, "AlignItems", AlignItems.Center);
        builder.AddAttribute(6, "Class", "mb-3");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudIconButton>(8);
            header.AddAttribute(9, "Icon", Icons.Material.Filled.ArrowBack);
            header.AddAttribute(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flow.BackAsync()));
            header.CloseComponent();
            header.OpenComponent<MudText>(11);
            header.AddAttribute(12, "Typo", Typo.h5);
            header.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                text.AddContent(14, IsEdit ? "Editar pago" : "Registrar pago")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // The early return leaves only the title and header on screen. The page also stays here
        // when the ownership check sends the user away, because that path never clears _loading.
        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(15);
            builder.AddAttribute(16, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        // Reached once loading ends with no purchase; only the not-found path sets _loading false
        // without a purchase.
        if (_purchase == null)
        {
            builder.OpenComponent<MudAlert>(17);
            builder.AddAttribute(18, "Severity", Severity.Error);
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, "Compra no encontrada.")));
            builder.CloseComponent();
            builder.OpenComponent<MudButton>(21);
            builder.AddAttribute(22, "Class", "mt-3");
            builder.AddAttribute(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flow.Done()));
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, "Volver")));
            builder.CloseComponent();
            return;
        }

        // Copied to a local so the nested fragments can use a non-null reference without repeating
        // the null check.
        var purchase = _purchase;

        builder.OpenComponent<MudPaper>(26);
        builder.AddAttribute(27, "Class", "pa-4");
        builder.AddAttribute(28, "Elevation", 1);
        builder.AddAttribute(29, "Style", "max-width:640px;");
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(31);
            paper.AddAttribute(32, "Spacing", 3);
            paper.AddAttribute(33, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<MudPaper>(34);
                form.AddAttribute(35, "Class", "pa-3");
                form.AddAttribute(36, "Elevation", 0);
                form.AddAttribute(37, "Outlined", true);
                form.AddAttribute(38, "ChildContent", (RenderFragment)(summary =>
                {
                    summary.OpenComponent<MudStack>(39);
                    summary.AddAttribute(40, "Row", true);
                    summary.AddAttribute(41, "AlignItems", AlignItems.Center);
                    summary.AddAttribute(42, "Justify", Justify.SpaceBetween);
                    summary.AddAttribute(43, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<MudText>(44);
                        row.AddAttribute(45, "Typo", Typo.caption);
                        row.AddAttribute(46, "Color", Color.Secondary);
                        row.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, "COMPRA")));
                        row.CloseComponent();
                        // The link to the purchase is offered only when editing, and it goes
                        // through OpenPurchase so the stack does not gain a duplicate entry.
                        if (IsEdit)
                        {
                            row.OpenComponent<MudButton>(49);
                            row.AddAttribute(50, "Size", Size.Small);
                            row.AddAttribute(51, "Variant", Variant.Text);
                            row.AddAttribute(52, "Color", Color.Primary);
                            row.AddAttribute(53, "EndIcon", Icons.Material.Filled.NavigateNext);
                            row.AddAttribute(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPurchase));
                            row.AddAttribute(55, "ChildContent", (RenderFragment)(text => text.AddContent(56, "Ver compra")));
                            row.CloseComponent();
                        }
                    }));
                    summary.CloseComponent();

                    summary.OpenComponent<MudText>(57);
                    summary.AddAttribute(58, "Typo", Typo.body1);
                    summary.AddAttribute(59, "ChildContent", (RenderFragment)(text =>
                    {
                        text.OpenElement(60, "strong");
                        text.AddContent(61, purchase.DisplayDescription(_payeeName));
                        text.CloseElement();
                    }));
                    summary.CloseComponent();

                    summary.OpenComponent<MudText>(62);
                    summary.AddAttribute(63, "Typo", Typo.caption);
                    summary.AddAttribute(64, "Color", Color.Secondary);
                    summary.AddAttribute(65, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(66, "Total: ");
                        text.OpenElement(67, "strong");
                        text.AddContent(68, $"{PurchaseCurrencySymbol} {CurrencyFormatting.ToCurrencyString(purchase.TotalAmount, PurchaseCurrencyDecimalPlaces)}");
                        text.CloseElement();
                        // In edit mode _alreadyPaid excludes the payment being edited, which is
                        // why the label reads "Otros pagos" there.
                        if (_alreadyPaid > 0)
                        {
                            text.OpenElement(69, "span");
                            text.AddContent(70, $" · {(IsEdit ? "Otros pagos" : "Ya pagado")}: {PurchaseCurrencySymbol} {CurrencyFormatting.ToCurrencyString(_alreadyPaid, PurchaseCurrencyDecimalPlaces)}");
                            text.CloseElement();
                        }
                        // The pending amount is clamped at zero during initialization, so a fully
                        // paid or overpaid purchase shows no pending part.
                        if (_remaining > 0)
                        {
                            text.OpenElement(71, "span");
                            text.AddContent(72, " · Pendiente: ");
                            text.OpenElement(73, "strong");
                            text.AddContent(74, $"{PurchaseCurrencySymbol} {CurrencyFormatting.ToCurrencyString(_remaining, PurchaseCurrencyDecimalPlaces)}");
                            text.CloseElement();
                            text.CloseElement();
                        }
                    }));
                    summary.CloseComponent();
                }));
                form.CloseComponent();

                form.OpenComponent<MudDatePicker>(75);
                form.AddAttribute(76, "Label", "Fecha");
                form.AddAttribute(77, "Required", true);
                form.AddAttribute(78, "Date", _date);
                form.AddAttribute(79, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _date = v));
                form.CloseComponent();

                // The amount is in the payment currency, so its Format and Min use that currency's
                // decimal places. The label names the account currency only when a conversion is
                // needed.
                form.OpenComponent<MudNumericField<decimal>>(80);
                form.AddAttribute(81, "Value", _amount);
                form.AddAttribute(82, "ValueChanged", EventCallback.Factory.Create<decimal>(this, OnAmountChanged));
                form.AddAttribute(83, "Label", NeedsExchangeRate ? $"Monto que sale de la cuenta ({AccountCurrencySymbol}) *" : "Monto del pago *");
                form.AddAttribute(84, "Format", "N" + PaymentCurrencyDecimalPlaces.ToString());
                form.AddAttribute(85, "Min", CurrencyFormatting.MinAmount(PaymentCurrencyDecimalPlaces));
                form.AddAttribute(86, "HelperText", IsEdit ? null : "Por defecto: lo que falta pagar. Podés ajustar para pago parcial.");
                form.CloseComponent();

                // The equivalent field appears only when the currencies differ. The user can
                // overwrite it, but any later change to the amount recomputes it and replaces that
                // manual value.
                if (NeedsExchangeRate)
                {
                    form.OpenComponent<MudNumericField<decimal>>(87);
                    form.AddAttribute(88, "Label", $"Equivalente en {PurchaseCurrencySymbol}");
                    form.AddAttribute(89, "Format", "N" + PurchaseCurrencyDecimalPlaces.ToString());
                    form.AddAttribute(90, "Min", CurrencyFormatting.MinAmount(PurchaseCurrencyDecimalPlaces));
                    form.AddAttribute(91, "HelperText", "Convertido segun el tipo de cambio cargado. Podés ajustarlo.");
                    form.AddAttribute(92, "Value", _purchaseCurrencyAmount);
                    form.AddAttribute(93, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _purchaseCurrencyAmount = v));
                    form.CloseComponent();
                }

                form.OpenComponent<MudButtonGroup>(94);
                form.AddAttribute(95, "OverrideStyles", false);
                form.AddAttribute(96, "ChildContent", (RenderFragment)(group =>
                {
                    group.OpenComponent<MudButton>(97);
                    group.AddAttribute(98, "Variant", _paymentMethod == PaymentMethod.CashDebit ? Variant.Filled : Variant.Outlined);
                    group.AddAttribute(99, "Color", Color.Primary);
                    group.AddAttribute(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPayment(PaymentMethod.CashDebit)));
                    group.AddAttribute(101, "ChildContent", (RenderFragment)(text => text.AddContent(102, "Efectivo / Débito")));
                    group.CloseComponent();
                    group.OpenComponent<MudButton>(103);
                    group.AddAttribute(104, "Variant", _paymentMethod == PaymentMethod.CreditCard ? Variant.Filled : Variant.Outlined);
                    group.AddAttribute(105, "Color", Color.Warning);
                    group.AddAttribute(106, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPayment(PaymentMethod.CreditCard)));
                    group.AddAttribute(107, "ChildContent", (RenderFragment)(text => text.AddContent(108, "Tarjeta de crédito")));
                    group.CloseComponent();
                }));
                form.CloseComponent();

                // Both method branches bind the same _paymentAccountId and handler; only the
                // account filter and the labels differ.
                if (_paymentMethod == PaymentMethod.CashDebit)
                {
                    form.OpenComponent<SearchableSelect<Guid?>>(109);
                    form.AddAttribute(110, "Value", _paymentAccountId);
                    form.AddAttribute(111, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnPaymentAccountChanged));
                    form.AddAttribute(112, "Label", "Cuenta *");
                    form.AddAttribute(113, "Items", AccountSelectItems(a => a.Type != AccountType.CreditCard && !a.TransfersOnlyWithParent));
                    form.AddAttribute(114, "Clearable", false);
                    form.CloseComponent();

                    // With a single account currency no selector is needed, because
                    // ResolvePaymentCurrencyId has already picked it.
                    if (_paymentAccountCurrencies.Count > 1)
                    {
                        form.OpenComponent<SearchableSelect<Guid?>>(115);
                        form.AddAttribute(116, "Value", _paymentCurrencyId);
                        form.AddAttribute(117, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnPaymentCurrencyChanged));
                        form.AddAttribute(118, "Label", "Moneda de pago *");
                        form.AddAttribute(119, "Items", CurrencySelectItemsFor(_paymentAccountCurrencies));
                        form.AddAttribute(120, "Clearable", false);
                        form.CloseComponent();
                    }
                }

                if (_paymentMethod == PaymentMethod.CreditCard)
                {
                    form.OpenComponent<SearchableSelect<Guid?>>(121);
                    form.AddAttribute(122, "Value", _paymentAccountId);
                    form.AddAttribute(123, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnPaymentAccountChanged));
                    form.AddAttribute(124, "Label", "Tarjeta de crédito *");
                    form.AddAttribute(125, "Items", AccountSelectItems(a => a.Type == AccountType.CreditCard));
                    form.AddAttribute(126, "Clearable", false);
                    form.CloseComponent();

                    if (_paymentAccountCurrencies.Count > 1)
                    {
                        form.OpenComponent<SearchableSelect<Guid?>>(127);
                        form.AddAttribute(128, "Value", _paymentCurrencyId);
                        form.AddAttribute(129, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnPaymentCurrencyChanged));
                        form.AddAttribute(130, "Label", "Moneda de la tarjeta *");
                        form.AddAttribute(131, "Items", CurrencySelectItemsFor(_paymentAccountCurrencies));
                        form.AddAttribute(132, "Clearable", false);
                        form.CloseComponent();
                    }

                    // Installments can only be set on new payments; in edit mode the card payment
                    // stays a single line.
                    if (!IsEdit)
                    {
                        // When the card currency differs from the purchase currency, this warning
                        // replaces the installment controls, and SaveAsync separately rejects any
                        // count above 1 in that case.
                        if (NeedsExchangeRate)
                        {
                            form.OpenComponent<MudAlert>(133);
                            form.AddAttribute(134, "Severity", Severity.Warning);
                            form.AddAttribute(135, "Dense", true);
                            form.AddAttribute(136, "ChildContent", (RenderFragment)(text =>
                            {
                                text.AddContent(137, "No se admite pagar en cuotas cuando la moneda de la tarjeta difiere de la moneda de la compra. Usá \"1 pago\" o una tarjeta en ");
                                text.AddContent(138, PurchaseCurrencySymbol);
                                text.AddContent(139, ".");
                            }));
                            form.CloseComponent();
                        }
                        else
                        {
                            form.OpenComponent<MudStack>(140);
                            form.AddAttribute(141, "Row", true);
                            form.AddAttribute(142, "Spacing", 1);
                            form.AddAttribute(143, "Style", "flex-wrap:wrap;");
                            form.AddAttribute(144, "ChildContent", (RenderFragment)(quick =>
                            {
                                // Each iteration's lambda captures its own count variable, so
                                // every button sets its own value.
                                foreach (var count in QuickInstallmentCounts)
                                {
                                    quick.OpenComponent<MudButton>(145);
                                    quick.AddAttribute(146, "Size", Size.Small);
                                    quick.AddAttribute(147, "Variant", _installmentCount == count ? Variant.Filled : Variant.Outlined);
                                    quick.AddAttribute(148, "Color", _installmentCount == count ? Color.Warning : Color.Default);
                                    quick.AddAttribute(149, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetInstallmentCount(count)));
                                    quick.AddAttribute(150, "ChildContent", (RenderFragment)(text =>
                                        text.AddContent(151, count == 1 ? "1 pago" : $"{count} cuotas")));
                                    quick.CloseComponent();
                                }
                            }));
                            form.CloseComponent();

                            // The field's Min and Max bound typed input; SaveAsync checks the
                            // lower bound again.
                            form.OpenComponent<MudNumericField<int>>(152);
                            form.AddAttribute(153, "Label", "O ingresá otra cantidad");
                            form.AddAttribute(154, "Min", 1);
                            form.AddAttribute(155, "Max", 48);
                            form.AddAttribute(156, "Required", true);
                            form.AddAttribute(157, "HelperText", "Para cantidades distintas a 1, 3, 6 o 12");
                            form.AddAttribute(158, "Value", _installmentCount);
                            form.AddAttribute(159, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _installmentCount = v));
                            form.CloseComponent();

                            if (_installmentCount > 1)
                            {
                                form.OpenComponent<MudDatePicker>(160);
                                form.AddAttribute(161, "Label", "Fecha primera cuota");
                                form.AddAttribute(162, "Required", true);
                                form.AddAttribute(163, "Date", _firstInstallmentDate);
                                form.AddAttribute(164, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _firstInstallmentDate = v));
                                form.CloseComponent();

                                // The preview truncates toward zero at the payment currency's
                                // decimals. For example, 1000 in 3 installments with 2 decimals
                                // shows 333.33 each.
                                if (_amount > 0)
                                {
                                    var installmentAmount = Math.Round(_amount / _installmentCount, PaymentCurrencyDecimalPlaces, MidpointRounding.ToZero);
                                    form.OpenComponent<MudAlert>(165);
                                    form.AddAttribute(166, "Severity", Severity.Info);
                                    form.AddAttribute(167, "Dense", true);
                                    form.AddAttribute(168, "NoIcon", true);
                                    form.AddAttribute(169, "ChildContent", (RenderFragment)(text =>
                                    {
                                        text.AddContent(170, _installmentCount);
                                        text.AddContent(171, " cuotas de ");
                                        text.OpenElement(172, "strong");
                                        text.AddContent(173, CurrencyFormatting.ToCurrencyString(installmentAmount, PaymentCurrencyDecimalPlaces));
                                        text.CloseElement();
                                        text.AddContent(174, " (primera: ");
                                        // The last date is the first plus count−1 months; for
                                        // example, a first date of 15/01 with 3 installments gives
                                        // 15/03. Without a first date both show a dash.
                                        text.AddContent(175, _firstInstallmentDate?.ToString("dd/MM/yyyy") ?? "—");
                                        text.AddContent(176, ", última: ");
                                        text.AddContent(177, _firstInstallmentDate?.AddMonths(_installmentCount - 1).ToString("dd/MM/yyyy") ?? "—");
                                        text.AddContent(178, ")");
                                    }));
                                    form.CloseComponent();
                                }
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(_error))
                {
                    form.OpenComponent<MudAlert>(179);
                    form.AddAttribute(180, "Severity", Severity.Error);
                    form.AddAttribute(181, "ChildContent", (RenderFragment)(text => text.AddContent(182, _error)));
                    form.CloseComponent();
                }

                // Save and cancel both run on this component, so each call re-renders it.
                form.OpenComponent<FormActions>(183);
                form.AddAttribute(184, "OnSave", EventCallback.Factory.Create(this, SaveAsync));
                form.AddAttribute(185, "OnCancel", EventCallback.Factory.Create(this, Cancel));
                form.AddAttribute(186, "SaveText", IsEdit ? "Guardar" : "Registrar pago");
                form.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loading runs in this order: purchase, ownership, lookup lists, the amount already paid, then
    /// either the edited payment or the defaults. The defaults need _accounts and _remaining to be
    /// filled first.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _purchase = await PurchaseService.GetByIdAsync(Id);
        // Clearing _loading here lets the not-found alert render.
        if (_purchase is null) { _loading = false; return; }

        var userId = await AuthService.EnsureUserIdAsync();
        // A missing user id counts as not the owner. The method returns without clearing _loading,
        // so only the spinner shows while navigation happens.
        if (!userId.HasValue || _purchase.CreatedByUserId != userId.Value)
        {
            Flow.ReplaceWith("/purchases");    // dejar la compra ajena fuera del stack
            return;
        }

        // The payee name is optional; a missing payee or id leaves it null for DisplayDescription.
        _payeeName = _purchase.PayeeId.HasValue
            ? (await UnitOfWork.Payees.GetByIdAsync(_purchase.PayeeId.Value))?.DisplayName
            : null;
        _date = _purchase.Date;
        // The first installment date defaults to the purchase date, like the payment date.
        _firstInstallmentDate = _purchase.Date;

        // Only active accounts are listed; LoadPaymentToEditAsync appends the edited payment's
        // account if it is inactive.
        _accounts = (await UnitOfWork.Accounts.FindAsync(a => a.IsActive)).ToList();
        _currencies = (await UnitOfWork.Currencies.GetAllAsync()).Where(c => c.IsActive).OrderBy(c => c.Code).ToList();
        // Institutions are keyed by id so AccountSelectItems can look them up when grouping;
        // ToDictionary throws if an id repeats.
        _institutionsById = (await UnitOfWork.Institutions.GetAllAsync()).ToDictionary(i => i.Id);

        // When creating, PaymentId is null and the comparison is true for every payment. When
        // editing, the edited payment is excluded, so its amount counts as unpaid and becomes part
        // of _remaining.
        var purchasePayments = (await UnitOfWork.Transactions.FindAsync(
            t => t.PurchaseId == Id && t.Id != PaymentId)).ToList();
        var existingIds = purchasePayments.Select(t => t.Id).ToHashSet();
        // Only debit lines of those payments count toward the amount already paid.
        var purchasePaymentLines = (await UnitOfWork.TransactionLines.FindAsync(
            l => existingIds.Contains(l.TransactionId) && l.EntryType == EntryType.Debit)).ToList();
        // SettledAmount holds the purchase-currency value when a conversion took place, so it
        // takes priority. For example, a line of Amount 100 with SettledAmount 95000 adds 95000,
        // and a line without it adds its Amount.
        _alreadyPaid = purchasePaymentLines.Sum(l => l.SettledAmount ?? l.Amount);
        // Clamped at zero; for example, a total of 1000 with 1200 already paid gives a remaining
        // amount of 0.
        _remaining = Math.Max(0m, _purchase.TotalAmount - _alreadyPaid);

        // Edit mode fills the form from the stored payment and skips the default account and
        // amount.
        if (IsEdit)
        {
            await LoadPaymentToEditAsync();
            _loading = false;
            // Tracking starts only after all fields are filled, so the loaded values become the
            // baseline snapshot.
            _changes = Flow.TrackChanges(Snapshot);
            return;
        }

        // Por defecto: cobra el saldo pendiente de la compra.
        var defaultAcc = _accounts.FirstOrDefault(a => a.Type != AccountType.CreditCard && !a.TransfersOnlyWithParent);
        _paymentAccountId = defaultAcc?.Id;
        _paymentAccountCurrencies = defaultAcc is null
            ? [] : (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == defaultAcc.Id)).ToList();
        // The purchase currency is preferred whenever the default account supports it, which
        // avoids a conversion.
        _paymentCurrencyId = ResolvePaymentCurrencyId(_paymentAccountCurrencies);
        // Fills _amount and _purchaseCurrencyAmount from the pending balance before the first form
        // render.
        await RecalculateDefaultAmountAsync();

        _loading = false;
        _changes = Flow.TrackChanges(Snapshot);
    }

    /// <summary>
    /// The snapshot covers every editable field, so a change to any of them differs from the
    /// baseline passed to TrackChanges.
    /// </summary>
    private string Snapshot() => FormSnapshot.Of(_date, _paymentMethod, _paymentAccountId, _paymentCurrencyId,
        _amount, _purchaseCurrencyAmount, _installmentCount, _firstInstallmentDate);

    /// <summary>
    /// Loads the payment named by PaymentId and copies its single line into the form fields,
    /// without recalculating any amounts.
    /// </summary>
    private async Task LoadPaymentToEditAsync()
    {
        _editingPayment = await UnitOfWork.Transactions.GetByIdAsync(PaymentId!.Value);
        var lines = _editingPayment is null
            ? new List<TransactionLine>()
            : (await UnitOfWork.TransactionLines.FindAsync(l => l.TransactionId == _editingPayment.Id)).ToList();

        // Navegacion directa a la ruta de editar: sin pago o de otra
        // compra, se sale de la pantalla.
        if (_editingPayment is null || _editingPayment.PurchaseId != Id ||
            _editingPayment.InstallmentPlanId.HasValue || lines.Count != 1 ||
            lines[0].EntryType != EntryType.Debit)
        {
            // The payment is accepted only if it exists, belongs to this purchase, is not part of
            // an installment plan, and has exactly one debit line. Otherwise the method calls Done
            // and returns, and the caller still clears loading and starts tracking.
            Flow.Done();
            return;
        }

        var line = lines[0];

        // The line's account may be inactive, so it is fetched directly and appended to _accounts
        // so the selectors can still show it.
        var account = _accounts.FirstOrDefault(a => a.Id == line.AccountId)
                      ?? await UnitOfWork.Accounts.GetByIdAsync(line.AccountId);
        if (account is not null && _accounts.All(a => a.Id != account.Id))
            _accounts.Add(account);

        _date = _editingPayment.Date;
        // The method is inferred from the account type; an unknown account falls back to
        // CashDebit.
        _paymentMethod = account?.Type == AccountType.CreditCard ? PaymentMethod.CreditCard : PaymentMethod.CashDebit;
        _paymentAccountId = line.AccountId;
        _paymentAccountCurrencies = (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == line.AccountId)).ToList();
        _paymentCurrencyId = line.CurrencyId;
        // The stored amounts are kept as they are. The purchase-currency value uses SettledAmount
        // when present, otherwise the line amount.
        _amount = line.Amount;
        _purchaseCurrencyAmount = line.SettledAmount ?? line.Amount;
    }

    private Account? SelectedPaymentAccount => _accounts.FirstOrDefault(a => a.Id == _paymentAccountId);

    /// <summary>
    /// True only when both currencies are known and differ. A purchase without a currency, or no
    /// payment currency yet, means no conversion.
    /// </summary>
    private bool NeedsExchangeRate =>
        _purchase?.CurrencyId is Guid purchaseCurrencyId &&
        _paymentCurrencyId.HasValue &&
        _paymentCurrencyId.Value != purchaseCurrencyId;

    /// <summary>
    /// Falls back to "$" when the purchase has no currency or its currency is not among the active
    /// ones.
    /// </summary>
    private string PurchaseCurrencySymbol =>
        _purchase?.CurrencyId is Guid id
            ? _currencies.FirstOrDefault(c => c.Id == id)?.Symbol ?? "$"
            : "$";

    private string AccountCurrencySymbol =>
        _currencies.FirstOrDefault(c => c.Id == _paymentCurrencyId)?.Symbol ?? "$";

    /// <summary>
    /// Defaults to 2 decimal places under the same fallback rules as the symbol.
    /// </summary>
    private int PurchaseCurrencyDecimalPlaces =>
        _purchase?.CurrencyId is Guid id
            ? _currencies.FirstOrDefault(c => c.Id == id)?.DecimalPlaces ?? 2
            : 2;

    private int PaymentCurrencyDecimalPlaces =>
        _currencies.FirstOrDefault(c => c.Id == _paymentCurrencyId)?.DecimalPlaces ?? 2;

    /// <summary>
    /// Account currencies missing from the active list map to null and are dropped by OfType; the
    /// rest keep the account's order.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> CurrencySelectItemsFor(List<AccountCurrency> accountCurrencies) =>
        [.. accountCurrencies
            .Select(ac => _currencies.FirstOrDefault(c => c.Id == ac.CurrencyId))
            .OfType<Currency>()
            .Select(c => new SelectOption<Guid?>(c.Id, $"{c.Code} ({c.Symbol})"))];

    /// <summary>
    /// Prefers the purchase currency when the account supports it, then the primary currency, then
    /// the first listed one, else null. For example, an account holding A (primary) and B gives B
    /// for a purchase in B and A for a purchase in C.
    /// </summary>
    private Guid? ResolvePaymentCurrencyId(List<AccountCurrency> accountCurrencies)
    {
        var primary = accountCurrencies.FirstOrDefault(ac => ac.IsPrimary) ?? accountCurrencies.FirstOrDefault();
        if (_purchase?.CurrencyId is Guid purchaseCurrencyId &&
            accountCurrencies.Any(ac => ac.CurrencyId == purchaseCurrencyId))
        {
            return purchaseCurrencyId;
        }

        return primary?.CurrencyId;
    }

    /// <summary>
    /// Switching methods picks the first account of the new kind, or null when none exists. The
    /// reload task is discarded, so the recalculations' own StateHasChanged calls refresh the view
    /// when they finish.
    /// </summary>
    private void SetPayment(PaymentMethod m)
    {
        _paymentMethod = m;
        var targetId = m == PaymentMethod.CreditCard
            ? _accounts.FirstOrDefault(a => a.Type == AccountType.CreditCard)?.Id
            : _accounts.FirstOrDefault(a => a.Type != AccountType.CreditCard && !a.TransfersOnlyWithParent)?.Id;
        _ = OnPaymentAccountChanged(targetId);
    }

    /// <summary>
    /// The previous currency is saved before the account changes, so the recalculation can tell
    /// whether the payment currency really changed.
    /// </summary>
    private async Task OnPaymentAccountChanged(Guid? accountId)
    {
        var previousCurrencyId = _paymentCurrencyId;
        _paymentAccountId = accountId;
        _paymentAccountCurrencies = accountId.HasValue
            ? (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == accountId.Value)).ToList()
            : [];
        _paymentCurrencyId = ResolvePaymentCurrencyId(_paymentAccountCurrencies);
        await RecalculateAfterCurrencyChangeAsync(previousCurrencyId);
    }

    /// <summary>
    /// Setting the currency by hand follows the same recalculation rule as changing the account.
    /// </summary>
    private async Task OnPaymentCurrencyChanged(Guid? currencyId)
    {
        var previous = _paymentCurrencyId;
        _paymentCurrencyId = currencyId;
        await RecalculateAfterCurrencyChangeAsync(previous);
    }

    /// <summary>
    /// En edicion, recalcular el monto por defecto (remaining * rate) solo si cambio
    /// la moneda de pago; en alta siempre.
    /// </summary>
    private async Task RecalculateAfterCurrencyChangeAsync(Guid? previousCurrencyId)
    {
        if (IsEdit && previousCurrencyId == _paymentCurrencyId)
            return;
        await RecalculateDefaultAmountAsync();
    }

    /// <summary>
    /// The conversion runs without awaiting, so the equivalent refreshes through its own
    /// StateHasChanged.
    /// </summary>
    private void OnAmountChanged(decimal amount)
    {
        _amount = amount;
        _ = RecalculatePurchaseCurrencyAmountAsync();
    }

    /// <summary>
    /// The base is the pending balance, or the full total when nothing is pending; for example, a
    /// total of 1000 with 400 paid gives 600. When currencies differ it is converted into the
    /// payment currency, and without a rate the unconverted number is used.
    /// </summary>
    private async Task RecalculateDefaultAmountAsync()
    {
        if (!NeedsExchangeRate)
        {
            _amount = _remaining > 0 ? _remaining : _purchase!.TotalAmount;
        }
        else
        {
            // The rate is requested from the purchase currency to the payment currency, so 600 at
            // a rate of 0.5 becomes 300 in the payment currency.
            var rate = await ExchangeRateService.GetRateAsync(_purchase!.CurrencyId!.Value, _paymentCurrencyId!.Value);
            var purchaseAmt = _remaining > 0 ? _remaining : _purchase.TotalAmount;
            _amount = rate.HasValue
                ? Math.Round(purchaseAmt * rate.Value, PaymentCurrencyDecimalPlaces)
                : purchaseAmt;
        }
        await RecalculatePurchaseCurrencyAmountAsync();
    }

    /// <summary>
    /// Converts back the other way, from the payment currency to the purchase currency, rounded to
    /// the purchase currency's decimals; for example, 300 at a rate of 2 gives 600. Without a rate
    /// the amount is copied unchanged.
    /// </summary>
    private async Task RecalculatePurchaseCurrencyAmountAsync()
    {
        if (!NeedsExchangeRate)
        {
            _purchaseCurrencyAmount = _amount;
            // Needed because this is also reached from discarded tasks that finish after the
            // event's own render.
            StateHasChanged();
            return;
        }
        var rate = await ExchangeRateService.GetRateAsync(_paymentCurrencyId!.Value, _purchase!.CurrencyId!.Value);
        _purchaseCurrencyAmount = rate.HasValue
            ? Math.Round(_amount * rate.Value, PurchaseCurrencyDecimalPlaces)
            : _amount;
        StateHasChanged();
    }

    /// <summary>
    /// Sets the count chosen from a quick button and re-renders to move the highlight and update
    /// the preview.
    /// </summary>
    private void SetInstallmentCount(int n)
    {
        _installmentCount = n;
        StateHasChanged();
    }

    /// <summary>Opciones institucion → cuenta para los SearchableSelect de este form.</summary>
    private IReadOnlyList<SelectOption<Guid?>> AccountSelectItems(Func<Account, bool>? filter = null)
    {
        var pool = _accounts.Where(a => filter == null || filter(a)).ToList();
        var items = new List<SelectOption<Guid?>>();
        var groups = pool.GroupBy(a => a.InstitutionId)
            .OrderBy(g => _institutionsById.TryGetValue(g.Key, out var i) ? i.Name : string.Empty)
            .ToList();
        var multiGroup = groups.Count > 1;
        foreach (var group in groups)
        {
            _institutionsById.TryGetValue(group.Key, out var institution);
            var instName = institution?.Name ?? "Sin institucion";
            var instColor = institution?.Color ?? "#607D8B";
            var instIcon = institution != null
                ? InstitutionHelper.ResolveIcon(institution)
                : InstitutionHelper.DefaultIconPath;
            var instFg = InstitutionHelper.GetIconForeColor(instColor);
            // Header rows carry a null value so they act as group labels rather than accounts.
            if (multiGroup)
                items.Add(new SelectOption<Guid?>(null, instName, 0, false, true, null, true, instIcon, instColor, instFg));

            foreach (var a in pool.Where(a => a.InstitutionId == group.Key && !a.ParentAccountId.HasValue).OrderBy(a => a.Name))
                AppendAccountSubtree(a, 0, items, pool, instName, instIcon, instColor, instFg);
        }
        return items;
    }

    /// <summary>
    /// Agrega a <paramref name="items"/> la cuenta y sus subcuentas en orden:
    /// una cuenta que tenga hijos queda arriba de los mismos.
    /// </summary>
    private void AppendAccountSubtree(Account acc, int depth, List<SelectOption<Guid?>> items, List<Account> pool,
        string instName, string instIcon, string instBg, string instFg)
    {
        // Only children inside the filtered pool count, so an account with hidden children is not
        // marked as a parent. Each level adds one to depth, which the option receives for
        // indentation.
        var hasChildren = pool.Any(a => a.ParentAccountId == acc.Id);
        items.Add(new SelectOption<Guid?>(acc.Id, acc.Name, depth, hasChildren, false, instName, false, instIcon, instBg, instFg));
        foreach (var child in pool.Where(a => a.ParentAccountId == acc.Id).OrderBy(a => a.Name))
            AppendAccountSubtree(child, depth + 1, items, pool, instName, instIcon, instBg, instFg);
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, leaving its message in _error. After that
    /// the session is checked and one of three save paths runs.
    /// </summary>
    private async Task SaveAsync()
    {
        _error = string.Empty;
        if (!_date.HasValue) { _error = "La fecha es obligatoria."; return; }
        if (_amount <= 0) { _error = "El monto debe ser mayor a cero."; return; }
        if (_paymentAccountId is null) { _error = "Seleccioná una cuenta."; return; }
        if (_paymentCurrencyId is null) { _error = "Seleccioná la moneda de pago."; return; }
        if (_paymentMethod == PaymentMethod.CreditCard)
        {
            if (_installmentCount < 1) { _error = "Mínimo 1 pago."; return; }
            // This repeats the rule behind the warning alert, because a count above 1 can remain
            // after switching to a card in another currency.
            if (_installmentCount > 1 && NeedsExchangeRate)
            {
                _error = "No se admite pagar en cuotas cuando la moneda de la tarjeta difiere de la moneda de la compra.";
                return;
            }
            if (_installmentCount > 1 && _firstInstallmentDate is null)
                { _error = "Fecha de la primera cuota requerida."; return; }
        }
        // A typed equivalent of zero or less is rejected because it would be stored as the
        // SettledAmount.
        if (NeedsExchangeRate && _purchaseCurrencyAmount <= 0)
        {
            _error = "El equivalente en la moneda de la compra debe ser mayor a cero.";
            return;
        }

        try
        {
            var actorUserId = await AuthService.EnsureUserIdAsync();
            // A missing user id stops the save with a message and leaves the form as it is.
            if (!actorUserId.HasValue) { _error = "No se pudo verificar tu sesión. Volvé a intentar en un momento."; return; }

            // Editing replaces the single line and leaves the page; installment options never
            // apply here.
            if (IsEdit)
            {
                await UpdatePaymentAsync();
                _changes?.Dispose();
                Flow.Done();
                return;
            }

            // The installment path passes the purchase currency and the first installment date
            // rather than the payment date. If the purchase has no currency, or that currency is
            // not active, the lookup throws and the catch shows the message.
            if (_paymentMethod == PaymentMethod.CreditCard && _installmentCount > 1)
            {
                var card = await UnitOfWork.Accounts.GetByIdAsync(_paymentAccountId!.Value);
                if (card is null) { _error = "Tarjeta no encontrada."; return; }
                var purchaseCurrency = _currencies.First(c => c.Id == _purchase!.CurrencyId!.Value);
                await InstallmentService.CreateAsync(
                    card, _purchase!.DisplayDescription(_payeeName), _amount, purchaseCurrency,
                    _installmentCount, _firstInstallmentDate!.Value, categoryId: null,
                    payeeId: _purchase.PayeeId, purchaseId: Id, purchaseDate: _purchase.Date);
            }
            else
            {
                // A one-line debit on the chosen account. SettledAmount is set only when
                // currencies differ, which is the value the already-paid sum reads later.
                var tx = new Transaction
                {
                    Date = _date!.Value,
                    Description = _purchase!.DisplayDescription(_payeeName),
                    PayeeId = _purchase.PayeeId,
                    PurchaseId = Id,
                    CreatedByUserId = actorUserId.Value,
                    Lines =
                    [
                        new TransactionLine
                        {
                            AccountId = _paymentAccountId!.Value,
                            CurrencyId = _paymentCurrencyId!.Value,
                            Amount = _amount,
                            EntryType = EntryType.Debit,
                            CategoryId = null,
                            SettledAmount = NeedsExchangeRate ? _purchaseCurrencyAmount : null
                        }
                    ]
                };
                await TransactionService.CreateAsync(tx);
            }

            // Tracking stops before leaving, for both the installment and the single-transaction
            // paths.
            _changes?.Dispose();
            Flow.Done();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// Replaces the payment's lines with one new debit line built from the form. The description
    /// and notes of the existing payment are kept, while the date comes from the form and the payee
    /// from the purchase.
    /// </summary>
    private async Task UpdatePaymentAsync()
    {
        var newLine = new TransactionLine
        {
            AccountId = _paymentAccountId!.Value,
            CurrencyId = _paymentCurrencyId!.Value,
            Amount = _amount,
            EntryType = EntryType.Debit,
            CategoryId = null,
            SettledAmount = NeedsExchangeRate ? _purchaseCurrencyAmount : null
        };
        await TransactionService.UpdateWithLinesAsync(
            _editingPayment!.Id, _date!.Value, _editingPayment.Description, _editingPayment.Notes,
            _purchase!.PayeeId, [newLine]);
    }

    /// <summary>
    /// Cancel calls Done directly, without saving and without disposing the change tracker.
    /// </summary>
    private void Cancel() => Flow.Done();
}
