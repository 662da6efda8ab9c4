/*
 * Implements a Blazor page for creating or editing a paycheck receipt, building its markup by hand
 * with RenderTreeBuilder. A receipt has signed items that add up to a net, an employer, a receipt
 * currency, a deposit category, and one or more destination accounts that receive the net.
 * OnInitializedAsync loads accounts, categories, payees, institutions and currencies through
 * IUnitOfWork. It then fills the form from a stored receipt, or starts a blank one that may be
 * copied from the receipt named by the from query value. Edits change private row objects, and
 * totals are recomputed on each render. SaveAsync validates the form, maps rows to PaycheckItem
 * and PaycheckAllocation entities and hands them to PaycheckService, or takes the destinations
 * from a linked existing deposit.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Pages.Paychecks;

/// <summary>
/// Two routes share the component. The edit route binds the guid segment to Id, while the new route
/// supplies no Id, so Id stays null and the page runs in create mode.
/// </summary>
[Route("/paychecks/new")]
[Route("/paychecks/{Id:guid}/edit")]
public class PaycheckForm : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;
    [Inject] private NavigationFlowService Flow { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ExchangeRateService ExchangeRateService { get; set; } = null!;
    [Inject] private PaycheckService PaycheckService { get; set; } = null!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = null!;

    /// <summary>
    /// Set only by the edit route. Whether it has a value drives _isEdit, the title text, which
    /// buttons appear, and whether SaveAsync calls UpdateAsync or CreateAsync.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }
    /// <summary>
    /// Read from the from query value. OnInitializedAsync uses it only in create mode, after the
    /// lookups are loaded, to prefill the form from that receipt with its date moved one month
    /// ahead.
    /// </summary>
    [SupplyParameterFromQuery(Name = "from")] public Guid? FromId { get; set; }

    private bool _isEdit => Id.HasValue;

    /// <summary>
    /// Category for the deposit side of the receipt, passed separately to CreateAsync and
    /// UpdateAsync. It is filled from the service default for a new receipt and from the stored
    /// receipt when editing. A linked deposit's lines fill it only if it is still null.
    /// </summary>
    private Guid? _depositCategoryId;

    /// <summary>
    /// Non-null once the user picks an existing deposit. While it is set, destinations appear as a
    /// read-only alert instead of editable rows, and the copy and link buttons are hidden.
    /// </summary>
    private Transaction? _linkedTransaction;
    /// <summary>
    /// Lines of the linked deposit. SaveAsync rebuilds the destinations from them, and
    /// LinkedSummary totals them per currency.
    /// </summary>
    private List<TransactionLine> _linkedLines = [];

    /// <summary>
    /// Defaults to today for a new receipt. It is nullable because the date picker can clear it,
    /// and SaveAsync rejects a missing date.
    /// </summary>
    private DateTime? _date = DateTime.Today;
    private Payee? _selectedPayee;
    private string? _notes;
    // Decimales del recibo: los da la moneda del recibo (ADR-0014 D5).
    private int ReceiptDecimalPlaces => DecimalPlacesFor(_currencyId);
    /// <summary>
    /// Each row's Amount is signed: positive values are earnings and negative values are
    /// deductions. The three totals below are derived from this list on every render, so nothing
    /// needs to be kept in sync by hand.
    /// </summary>
    private List<PaycheckItemRow> _items = [];
    /// <summary>
    /// Starts with one empty destination, and RemoveAllocation and UnlinkDeposit put one back, so
    /// the destination section always has at least one row to edit.
    /// </summary>
    private List<PaycheckAllocationRow> _allocations = [new()];
    private List<Account> _accounts = [];
    private List<Category> _categories = [];
    private List<Payee> _payees = [];
    private List<Currency> _currencies = [];
    /// <summary>
    /// Lookup used by AccountSelectItems to attach a name, color and icon to each account group. It
    /// is built once with ToDictionary, which throws on duplicate institution ids.
    /// </summary>
    private Dictionary<Guid, Institution> _institutionsById = [];
    /// <summary>
    /// The receipt currency. Every receipt-side amount is formatted with its decimal places, and
    /// each foreign destination's equivalent is expressed in it.
    /// </summary>
    private Guid? _currencyId;
    /// <summary>
    /// Stays true until OnInitializedAsync finishes. While it is true, the render method shows only
    /// the title, the header and a spinner.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Holds the latest validation or save message. SaveAsync clears it at the start of each
    /// attempt, and the form shows it as an error alert when it is non-empty.
    /// </summary>
    private string _error = string.Empty;
    /// <summary>
    /// Handle returned by Flow.TrackChanges. SaveAsync disposes it after a successful create or
    /// update, just before calling Flow.Done.
    /// </summary>
    private IDisposable? _changes;
    /// <summary>
    /// Last text typed into the employer search, handed to the quick-create dialog so a new
    /// employer can start from what was typed.
    /// </summary>
    private string _payeeSearch = string.Empty;
    /// <summary>
    /// Render key of the employer autocomplete. Bumping it makes Blazor discard the old component
    /// instance and build a new one, so the edited payee shows without stale internal state.
    /// </summary>
    private int _payeeSelectorVersion;

    /// <summary>
    /// Example: items of 1000, -150 and 50 give Haberes 1050, Descuentos 150 (deductions turned
    /// positive) and Neto 900. Rows with an Amount of zero add nothing to any of the three totals.
    /// </summary>
    private decimal Haberes => _items.Where(i => i.Amount > 0).Sum(i => i.Amount);
    private decimal Descuentos => _items.Where(i => i.Amount < 0).Sum(i => -i.Amount);
    private decimal Neto => _items.Sum(i => i.Amount);

    // Lo asignado, en la moneda del recibo: los destinos en otra moneda cuentan por su equivalente.
    private decimal Asignado => _allocations.Sum(a => a.CurrencyId == _currencyId ? a.Amount : a.SettledAmount ?? 0m);
    /// <summary>
    /// Example for Asignado: a destination of 600 in the receipt currency plus a foreign one whose
    /// SettledAmount is 300 gives 900. A foreign destination with no SettledAmount counts as zero.
    /// The check uses a tolerance under one cent, so 899.995 against 900 matches but 899.99 does
    /// not.
    /// </summary>
    private bool AsignadoOk => Math.Abs(Asignado - Neto) < 0.01m;

    /// <summary>
    /// Every sequence number is a fixed literal tied to its position in this code, because Blazor's
    /// diffing matches frames between renders by those numbers. New elements need numbers not
    /// already used elsewhere in the method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is emitted before the loading check, so it shows while data is still
        // loading.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, _isEdit ? "Editar" : "Nuevo");
            title.AddMarkupContent(3, " recibo de sueldo — My Finances");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(5);
        builder.AddComponentParameter(6, "Row", true);
        builder.AddComponentParameter(7, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(8, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(9, "Class", "mb-4");
        builder.AddComponentParameter(10, "Style", "max-width:640px;");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(12);
            header.AddComponentParameter(13, "Typo", Typo.h5);
            header.AddAttribute(14, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(15, _isEdit ? "Editar" : "Nuevo");
                text.AddContent(16, " recibo de sueldo");
            }));
            header.CloseComponent();

            // The copy button appears only for a new receipt, after loading, and while no deposit
            // is linked. Copying reloads items and destinations through LoadReceiptAsync.
            if (!_isEdit && !_loading && _linkedTransaction is null)
            {
                header.OpenComponent<MudButton>(17);
                header.AddComponentParameter(18, "Variant", Variant.Text);
                header.AddComponentParameter(19, "Size", MudBlazor.Size.Small);
                header.AddComponentParameter(20, "StartIcon", Icons.Material.Filled.FileCopy);
                header.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyFromPreviousAsync));
                header.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, "Copiar del anterior")));
                header.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Returning here skips the whole form, so no field reads the lookup lists before
        // OnInitializedAsync has filled them.
        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(24);
            builder.AddComponentParameter(25, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(26);
        builder.AddComponentParameter(27, "Class", "pa-4");
        builder.AddComponentParameter(28, "Elevation", 1);
        builder.AddComponentParameter(29, "Style", "max-width:640px;");
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(31);
            paper.AddComponentParameter(32, "Spacing", 3);
            paper.AddAttribute(33, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<MudDatePicker>(34);
                form.AddComponentParameter(35, "Label", "Fecha");
                form.AddComponentParameter(36, "Required", true);
                // Date and DateChanged form a manual two-way binding. The callback only assigns
                // the field; an EventCallback created with this as receiver re-renders this
                // component after it runs.
                form.AddComponentParameter(37, "Date", _date);
                form.AddComponentParameter(38, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => _date = value));
                form.CloseComponent();

                form.OpenComponent<MudStack>(40);
                form.AddComponentParameter(41, "Row", true);
                form.AddComponentParameter(42, "AlignItems", AlignItems.Center);
                form.AddComponentParameter(43, "Spacing", 1);
                form.AddAttribute(44, "ChildContent", (RenderFragment)(payeeRow =>
                {
                    payeeRow.OpenComponent<MudItem>(45);
                    payeeRow.AddComponentParameter(46, "Style", "flex:1; min-width:0;");
                    payeeRow.AddAttribute(47, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenComponent<MudAutocomplete<Payee>>(48);
                        cell.AddComponentParameter(49, "Label", "Empleador");
                        // SearchFunc receives the typed text, and SearchPayees also stores it for
                        // the quick-create button. ToStringFunc guards against a null payee when
                        // the box is cleared.
                        cell.AddComponentParameter(50, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<Payee>>>(SearchPayees));
                        cell.AddComponentParameter(51, "ToStringFunc", new Func<Payee, string>(p => p?.DisplayName ?? string.Empty));
                        cell.AddComponentParameter(52, "Clearable", true);
                        cell.AddComponentParameter(53, "ResetValueOnEmptyText", true);
                        cell.AddComponentParameter(54, "Value", _selectedPayee);
                        cell.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<Payee>(this, value => _selectedPayee = value));
                        // Favorites get a star before the name. The list is already ordered
                        // favorites first, by OnInitializedAsync and by the employer create and
                        // edit handlers.
                        cell.AddAttribute(56, "ItemTemplate", (RenderFragment<Payee>)(p => item =>
                        {
                            item.OpenElement(57, "div");
                            item.AddAttribute(58, "style", "display:flex;align-items:center;gap:4px;");
                            if (p.IsFavorite)
                            {
                                item.OpenComponent<MudIcon>(59);
                                item.AddComponentParameter(60, "Icon", Icons.Material.Filled.Star);
                                item.AddComponentParameter(61, "Size", MudBlazor.Size.Small);
                                item.AddComponentParameter(62, "Style", "color:#D97706;font-size:14px;flex-shrink:0;");
                                item.CloseComponent();
                            }
                            item.OpenElement(63, "span");
                            item.AddContent(64, p.DisplayName);
                            item.CloseElement();
                            item.CloseElement();
                        }));
                        // Keyed on _payeeSelectorVersion, which only EditPayeeAsync changes.
                        cell.SetKey(_payeeSelectorVersion);
                        cell.CloseComponent();
                    }));
                    payeeRow.CloseComponent();

                    payeeRow.OpenComponent<MudTooltip>(66);
                    payeeRow.AddComponentParameter(67, "Text", "Nuevo empleador");
                    payeeRow.AddAttribute(68, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<MudIconButton>(69);
                        tip.AddComponentParameter(70, "Icon", Icons.Material.Filled.PersonAdd);
                        tip.AddComponentParameter(71, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, QuickCreatePayeeAsync));
                        tip.AddComponentParameter(72, "aria-label", "Nuevo empleador");
                        tip.CloseComponent();
                    }));
                    payeeRow.CloseComponent();

                    // The edit button exists only while an employer is selected, and
                    // EditPayeeAsync still returns early if none is selected.
                    if (_selectedPayee is not null)
                    {
                        payeeRow.OpenComponent<MudTooltip>(73);
                        payeeRow.AddComponentParameter(74, "Text", "Editar empleador");
                        payeeRow.AddAttribute(75, "ChildContent", (RenderFragment)(tip =>
                        {
                            tip.OpenComponent<MudIconButton>(76);
                            tip.AddComponentParameter(77, "Icon", Icons.Material.Filled.Edit);
                            tip.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EditPayeeAsync));
                            tip.AddComponentParameter(79, "aria-label", "Editar empleador");
                            tip.CloseComponent();
                        }));
                        payeeRow.CloseComponent();
                    }
                }));
                form.CloseComponent();

                form.OpenComponent<SearchableSelect<Guid?>>(81);
                form.AddComponentParameter(82, "Value", _currencyId);
                // The receipt currency goes through OnReceiptCurrencyChanged rather than a plain
                // assignment, because each destination's equivalent must be recomputed against the
                // new currency. The user cannot clear this select.
                form.AddComponentParameter(83, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnReceiptCurrencyChanged));
                form.AddComponentParameter(84, "Label", "Moneda del recibo *");
                form.AddComponentParameter(85, "Items", CurrencySelectItems);
                form.AddComponentParameter(86, "Clearable", false);
                form.CloseComponent();

                form.OpenComponent<SearchableSelect<Guid?>>(88);
                form.AddComponentParameter(89, "Label", "Categoría del depósito");
                form.AddComponentParameter(90, "Items", CategorySelectItems);
                form.AddComponentParameter(91, "ShowPath", true);
                form.AddComponentParameter(92, "ActionText", "Nueva categoría");
                // The action receives the current search text, which
                // QuickCreateDepositCategoryAsync passes to the category dialog.
                form.AddComponentParameter(93, "OnAction", EventCallback.Factory.Create<string>(this, new Func<string, Task>(search => QuickCreateDepositCategoryAsync(search))));
                form.AddComponentParameter(94, "Clearable", true);
                form.AddComponentParameter(95, "Value", _depositCategoryId);
                form.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _depositCategoryId = value));
                form.CloseComponent();

                form.OpenComponent<MudStack>(98);
                form.AddComponentParameter(99, "Row", true);
                form.AddComponentParameter(100, "AlignItems", AlignItems.Center);
                form.AddComponentParameter(101, "Justify", Justify.SpaceBetween);
                form.AddComponentParameter(102, "Class", "mt-2");
                form.AddAttribute(103, "ChildContent", (RenderFragment)(titleRow =>
                {
                    titleRow.OpenComponent<MudText>(104);
                    titleRow.AddComponentParameter(105, "Typo", Typo.subtitle2);
                    titleRow.AddAttribute(106, "ChildContent", (RenderFragment)(text => text.AddContent(107, "Conceptos")));
                    titleRow.CloseComponent();

                    titleRow.OpenComponent<MudText>(109);
                    titleRow.AddComponentParameter(110, "Typo", Typo.h6);
                    titleRow.AddComponentParameter(111, "Color", MudBlazor.Color.Primary);
                    titleRow.AddAttribute(112, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(113, "Neto: ");
                        text.OpenElement(114, "strong");
                        // Shows the receipt currency symbol, or "$" when no currency is chosen or
                        // it is not in the active list, followed by the net formatted with the
                        // receipt's decimal places.
                        text.AddContent(115, CurrencySymbolFor(_currencyId));
                        text.AddContent(116, " ");
                        text.AddContent(117, CurrencyFormatting.ToCurrencyString(Neto, ReceiptDecimalPlaces));
                        text.CloseElement();
                    }));
                    titleRow.CloseComponent();
                }));
                form.CloseComponent();

                form.OpenComponent<MudText>(119);
                form.AddComponentParameter(120, "Typo", Typo.caption);
                form.AddComponentParameter(121, "Color", MudBlazor.Color.Secondary);
                form.AddAttribute(122, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(123, "Haberes ");
                    text.AddContent(124, CurrencyFormatting.ToCurrencyString(Haberes, ReceiptDecimalPlaces));
                    text.AddContent(125, " — Descuentos ");
                    text.AddContent(126, CurrencyFormatting.ToCurrencyString(Descuentos, ReceiptDecimalPlaces));
                }));
                form.CloseComponent();

                // Iterates a copy of _items, so the loop is not tied to the live list that AddItem
                // and RemoveItem change. Each iteration's row is captured by its own callbacks, so
                // edits reach the right item.
                foreach (var row in _items.ToList())
                {
                    // The phone layout splits each item across two rows: description and delete
                    // first, then amount and category. Other platforms use one row. The two
                    // branches use separate sequence ranges, so their frames are never matched
                    // against each other.
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                    {
                        // En el teléfono cada concepto ocupa dos líneas.
                        form.OpenComponent<MudStack>(127);
                        form.AddComponentParameter(128, "Spacing", 1);
                        form.AddComponentParameter(129, "Class", "mb-2");
                        form.AddAttribute(130, "ChildContent", (RenderFragment)(card =>
                        {
                            card.OpenComponent<MudStack>(131);
                            card.AddComponentParameter(132, "Row", true);
                            card.AddComponentParameter(133, "AlignItems", AlignItems.End);
                            card.AddComponentParameter(134, "Spacing", 1);
                            card.AddAttribute(135, "ChildContent", (RenderFragment)(line =>
                            {
                                line.OpenComponent<MudItem>(136);
                                line.AddComponentParameter(137, "Style", "flex:1");
                                line.AddAttribute(138, "ChildContent", (RenderFragment)(cell =>
                                {
                                    cell.OpenComponent<MudTextField<string>>(139);
                                    cell.AddComponentParameter(140, "Value", row.Description);
                                    // Each change writes straight into the row object and
                                    // re-renders, so the net, earnings and deductions update as
                                    // the user types.
                                    cell.AddComponentParameter(141, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { row.Description = v; StateHasChanged(); }));
                                    cell.AddComponentParameter(142, "Label", "Descripción");
                                    cell.CloseComponent();
                                }));
                                line.CloseComponent();

                                line.OpenComponent<MudIconButton>(144);
                                line.AddComponentParameter(145, "Icon", Icons.Material.Filled.Delete);
                                line.AddComponentParameter(146, "Size", MudBlazor.Size.Small);
                                line.AddComponentParameter(147, "Color", MudBlazor.Color.Error);
                                line.AddComponentParameter(148, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveItem(row)));
                                line.CloseComponent();
                            }));
                            card.CloseComponent();

                            card.OpenComponent<MudStack>(150);
                            card.AddComponentParameter(151, "Row", true);
                            card.AddComponentParameter(152, "AlignItems", AlignItems.Center);
                            card.AddComponentParameter(153, "Spacing", 1);
                            card.AddAttribute(154, "ChildContent", (RenderFragment)(line =>
                            {
                                line.OpenComponent<MudItem>(155);
                                line.AddComponentParameter(156, "Style", "flex:1");
                                line.AddAttribute(157, "ChildContent", (RenderFragment)(cell =>
                                {
                                    cell.OpenComponent<MudNumericField<decimal>>(158);
                                    cell.AddComponentParameter(159, "Value", row.Amount);
                                    cell.AddComponentParameter(160, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => { row.Amount = v; StateHasChanged(); }));
                                    cell.AddComponentParameter(161, "Label", "Monto");
                                    // The format is N followed by the receipt's decimal places,
                                    // for example N2 for a currency with two decimals or N0 for
                                    // one with none.
                                    cell.AddComponentParameter(162, "Format", "N" + ReceiptDecimalPlaces);
                                    cell.AddComponentParameter(163, "HelperText", "+ haber, - descuento");
                                    cell.CloseComponent();
                                }));
                                line.CloseComponent();

                                line.OpenComponent<MudItem>(165);
                                line.AddComponentParameter(166, "Style", "flex:2");
                                line.AddAttribute(167, "ChildContent", (RenderFragment)(cell =>
                                {
                                    cell.OpenComponent<SearchableSelect<Guid?>>(168);
                                    cell.AddComponentParameter(169, "Value", row.CategoryId);
                                    cell.AddComponentParameter(170, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => { row.CategoryId = v; StateHasChanged(); }));
                                    cell.AddComponentParameter(171, "Label", "Categoria");
                                    cell.AddComponentParameter(172, "Items", CategorySelectItems);
                                    cell.AddComponentParameter(173, "ShowPath", true);
                                    cell.AddComponentParameter(174, "ActionText", "Nueva categoría");
                                    // The lambda captures this row, so QuickCreateCategoryAsync
                                    // knows which item receives the newly created category.
                                    cell.AddComponentParameter(175, "OnAction", EventCallback.Factory.Create<string>(this, new Func<string, Task>(search => QuickCreateCategoryAsync(row, search))));
                                    cell.AddComponentParameter(176, "Clearable", true);
                                    cell.CloseComponent();
                                }));
                                line.CloseComponent();
                            }));
                            card.CloseComponent();
                        }));
                        form.CloseComponent();
                    }
                    else
                    {
                        // Same fields as the phone layout, side by side on one row. Description
                        // and category get twice the width of the amount.
                        form.OpenComponent<MudStack>(177);
                        form.AddComponentParameter(178, "Row", true);
                        form.AddComponentParameter(179, "AlignItems", AlignItems.Start);
                        form.AddComponentParameter(180, "Spacing", 1);
                        form.AddAttribute(181, "ChildContent", (RenderFragment)(line =>
                        {
                            line.OpenComponent<MudItem>(182);
                            line.AddComponentParameter(183, "Style", "flex:2");
                            line.AddAttribute(184, "ChildContent", (RenderFragment)(cell =>
                            {
                                cell.OpenComponent<MudTextField<string>>(185);
                                cell.AddComponentParameter(186, "Value", row.Description);
                                cell.AddComponentParameter(187, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { row.Description = v; StateHasChanged(); }));
                                cell.AddComponentParameter(188, "Label", "Descripción");
                                cell.CloseComponent();
                            }));
                            line.CloseComponent();

                            line.OpenComponent<MudItem>(190);
                            line.AddComponentParameter(191, "Style", "flex:1");
                            line.AddAttribute(192, "ChildContent", (RenderFragment)(cell =>
                            {
                                cell.OpenComponent<MudNumericField<decimal>>(193);
                                cell.AddComponentParameter(194, "Value", row.Amount);
                                cell.AddComponentParameter(195, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => { row.Amount = v; StateHasChanged(); }));
                                cell.AddComponentParameter(196, "Label", "Monto");
                                cell.AddComponentParameter(197, "Format", "N" + ReceiptDecimalPlaces);
                                cell.AddComponentParameter(198, "HelperText", "+ haber, - descuento");
                                cell.CloseComponent();
                            }));
                            line.CloseComponent();

                            line.OpenComponent<MudItem>(200);
                            line.AddComponentParameter(201, "Style", "flex:2");
                            line.AddAttribute(202, "ChildContent", (RenderFragment)(cell =>
                            {
                                cell.OpenComponent<SearchableSelect<Guid?>>(203);
                                cell.AddComponentParameter(204, "Value", row.CategoryId);
                                cell.AddComponentParameter(205, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => { row.CategoryId = v; StateHasChanged(); }));
                                cell.AddComponentParameter(206, "Label", "Categoria");
                                cell.AddComponentParameter(207, "Items", CategorySelectItems);
                                cell.AddComponentParameter(208, "ShowPath", true);
                                cell.AddComponentParameter(209, "ActionText", "Nueva categoría");
                                cell.AddComponentParameter(210, "OnAction", EventCallback.Factory.Create<string>(this, new Func<string, Task>(search => QuickCreateCategoryAsync(row, search))));
                                cell.AddComponentParameter(211, "Clearable", true);
                                cell.CloseComponent();
                            }));
                            line.CloseComponent();

                            line.OpenComponent<MudIconButton>(213);
                            line.AddComponentParameter(214, "Icon", Icons.Material.Filled.Delete);
                            line.AddComponentParameter(215, "Size", MudBlazor.Size.Small);
                            line.AddComponentParameter(216, "Color", MudBlazor.Color.Error);
                            line.AddComponentParameter(217, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveItem(row)));
                            line.CloseComponent();
                        }));
                        form.CloseComponent();
                    }
                }

                form.OpenComponent<MudStack>(218);
                form.AddComponentParameter(219, "Row", true);
                form.AddComponentParameter(220, "AlignItems", AlignItems.Center);
                form.AddComponentParameter(221, "Justify", Justify.FlexEnd);
                form.AddAttribute(222, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<MudButton>(223);
                    actions.AddComponentParameter(224, "Size", MudBlazor.Size.Small);
                    actions.AddComponentParameter(225, "Variant", Variant.Outlined);
                    actions.AddComponentParameter(226, "StartIcon", Icons.Material.Filled.Add);
                    actions.AddComponentParameter(227, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddItem));
                    actions.AddAttribute(228, "ChildContent", (RenderFragment)(text => text.AddContent(229, "Agregar concepto")));
                    actions.CloseComponent();
                }));
                form.CloseComponent();

                form.OpenComponent<MudStack>(231);
                form.AddComponentParameter(232, "Row", true);
                form.AddComponentParameter(233, "AlignItems", AlignItems.Center);
                form.AddComponentParameter(234, "Justify", Justify.SpaceBetween);
                form.AddComponentParameter(235, "Class", "mt-2");
                form.AddAttribute(236, "ChildContent", (RenderFragment)(titleRow =>
                {
                    titleRow.OpenComponent<MudText>(237);
                    titleRow.AddComponentParameter(238, "Typo", Typo.subtitle2);
                    titleRow.AddAttribute(239, "ChildContent", (RenderFragment)(text => text.AddContent(240, "Destino del neto")));
                    titleRow.CloseComponent();

                    // Linking an existing deposit is offered only when creating a receipt that is
                    // not already linked. An edited receipt keeps the destinations it was saved
                    // with.
                    if (!_isEdit && _linkedTransaction is null)
                    {
                        titleRow.OpenComponent<MudButton>(241);
                        titleRow.AddComponentParameter(242, "Size", MudBlazor.Size.Small);
                        titleRow.AddComponentParameter(243, "Variant", Variant.Text);
                        titleRow.AddComponentParameter(244, "StartIcon", Icons.Material.Filled.Link);
                        titleRow.AddComponentParameter(245, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LinkDepositAsync));
                        titleRow.AddAttribute(246, "ChildContent", (RenderFragment)(text => text.AddContent(247, "El depósito ya está registrado")));
                        titleRow.CloseComponent();
                    }

                    // The assigned-versus-net counter appears only with several destinations,
                    // because a single receipt-currency destination has its amount filled from the
                    // net by SaveAsync.
                    if (_linkedTransaction is null && _allocations.Count > 1)
                    {
                        titleRow.OpenComponent<MudText>(248);
                        titleRow.AddComponentParameter(249, "Typo", Typo.caption);
                        titleRow.AddComponentParameter(250, "Color", AsignadoOk ? MudBlazor.Color.Secondary : MudBlazor.Color.Warning);
                        titleRow.AddAttribute(251, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddMarkupContent(252, "Asignado (equiv. ");
                            text.AddContent(253, CurrencySymbolFor(_currencyId));
                            text.AddContent(254, ") ");
                            text.AddContent(255, CurrencyFormatting.ToCurrencyString(Asignado, ReceiptDecimalPlaces));
                            text.AddContent(256, " / Neto ");
                            text.AddContent(257, CurrencyFormatting.ToCurrencyString(Neto, ReceiptDecimalPlaces));
                        }));
                        titleRow.CloseComponent();
                    }
                }));
                form.CloseComponent();

                // A linked deposit replaces the destination editor. The alert names the deposit,
                // totals its lines per currency and offers unlinking, and any mismatch with the
                // net is reported here without blocking SaveAsync.
                if (_linkedTransaction is not null)
                {
                    form.OpenComponent<MudAlert>(258);
                    form.AddComponentParameter(259, "Severity", Severity.Info);
                    form.AddComponentParameter(260, "Dense", true);
                    form.AddComponentParameter(261, "Icon", Icons.Material.Filled.Link);
                    form.AddAttribute(262, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddMarkupContent(263, "Vinculado al depósito ");
                        alert.OpenElement(264, "strong");
                        alert.AddContent(265, _linkedTransaction.Description ?? "Ingreso");
                        alert.CloseElement();
                        alert.AddMarkupContent(266, " del ");
                        alert.AddContent(267, _linkedTransaction.Date.ToString("dd/MM/yyyy"));
                        alert.AddContent(268, ": ");
                        alert.AddContent(269, LinkedSummary);
                        alert.AddMarkupContent(270, ". No se crea otro movimiento.\n");
                        // AsignadoOk here compares the deposit's lines, which LinkDepositAsync
                        // copied into _allocations, with the net, even when the deposit has only
                        // one line.
                        if (!AsignadoOk)
                        {
                            alert.AddMarkupContent(271, "<br>");
                            alert.AddMarkupContent(272, "<span>El depósito no coincide con el neto del recibo; revisá los conceptos.</span>");
                        }
                        alert.OpenComponent<MudButton>(273);
                        alert.AddComponentParameter(274, "Size", MudBlazor.Size.Small);
                        alert.AddComponentParameter(275, "Variant", Variant.Text);
                        alert.AddComponentParameter(276, "Class", "ml-1");
                        alert.AddComponentParameter(277, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UnlinkDeposit));
                        alert.AddAttribute(278, "ChildContent", (RenderFragment)(text => text.AddContent(279, "Desvincular")));
                        alert.CloseComponent();
                    }));
                    form.CloseComponent();
                }
                else
                {
                    // The mismatch warning is informational only; SaveAsync never compares the
                    // assigned total with the net.
                    if (_allocations.Count > 1 && !AsignadoOk)
                    {
                        form.OpenComponent<MudAlert>(280);
                        form.AddComponentParameter(281, "Severity", Severity.Warning);
                        form.AddComponentParameter(282, "Dense", true);
                        form.AddAttribute(283, "ChildContent", (RenderFragment)(alert =>
                            alert.AddMarkupContent(284, "La suma de los destinos no coincide con el neto. Se guarda igual -- revisá los montos si no es intencional (ADR-0014 D18).")));
                        form.CloseComponent();
                    }

                    // One editor row per destination. Each callback captures its own alloc, so
                    // account, currency and amount changes update only that destination.
                    foreach (var alloc in _allocations)
                    {
                        form.OpenComponent<MudStack>(285);
                        form.AddComponentParameter(286, "Row", true);
                        form.AddComponentParameter(287, "AlignItems", AlignItems.Start);
                        form.AddComponentParameter(288, "Spacing", 1);
                        form.AddAttribute(289, "ChildContent", (RenderFragment)(line =>
                        {
                            line.OpenComponent<MudItem>(290);
                            line.AddComponentParameter(291, "Style", "flex:3");
                            line.AddAttribute(292, "ChildContent", (RenderFragment)(cell =>
                            {
                                cell.OpenComponent<SearchableSelect<Guid?>>(293);
                                cell.AddComponentParameter(294, "Value", alloc.AccountId);
                                cell.AddComponentParameter(295, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, new Func<Guid?, Task>(v => OnAllocationAccountChanged(alloc, v))));
                                cell.AddComponentParameter(296, "Label", "Cuenta *");
                                // AccountSelectItems is rebuilt for every destination on every
                                // render.
                                cell.AddComponentParameter(297, "Items", AccountSelectItems());
                                cell.AddComponentParameter(298, "Clearable", false);
                                cell.CloseComponent();
                            }));
                            line.CloseComponent();

                            // The currency picker appears only when the chosen account holds more
                            // than one currency. Otherwise the currency set by
                            // OnAllocationAccountChanged stays as chosen.
                            if (alloc.AvailableCurrencies.Count > 1)
                            {
                                line.OpenComponent<MudItem>(299);
                                line.AddComponentParameter(300, "Style", "flex:1");
                                line.AddAttribute(301, "ChildContent", (RenderFragment)(cell =>
                                {
                                    cell.OpenComponent<SearchableSelect<Guid?>>(302);
                                    cell.AddComponentParameter(303, "Value", alloc.CurrencyId);
                                    cell.AddComponentParameter(304, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, new Func<Guid?, Task>(v => OnAllocationCurrencyChanged(alloc, v))));
                                    cell.AddComponentParameter(305, "Label", "Moneda *");
                                    cell.AddComponentParameter(306, "Items", CurrencySelectItemsFor(alloc.AvailableCurrencies));
                                    cell.AddComponentParameter(307, "Clearable", false);
                                    cell.CloseComponent();
                                }));
                                line.CloseComponent();
                            }

                            // A single destination in the receipt currency shows no amount field,
                            // since it is filled from the net when saving; one in another currency
                            // needs its own amount.
                            if (_allocations.Count > 1 || alloc.CurrencyId.HasValue && alloc.CurrencyId != _currencyId)
                            {
                                line.OpenComponent<MudItem>(308);
                                line.AddComponentParameter(309, "Style", "flex:1");
                                line.AddAttribute(310, "ChildContent", (RenderFragment)(cell =>
                                {
                                    cell.OpenComponent<MudNumericField<decimal>>(311);
                                    cell.AddComponentParameter(312, "Value", alloc.Amount);
                                    // Amount edits go through OnAllocationAmountChanged, so a
                                    // foreign destination's equivalent follows the new amount. The
                                    // format uses this destination's own currency decimals, not
                                    // the receipt's.
                                    cell.AddComponentParameter(313, "ValueChanged", EventCallback.Factory.Create<decimal>(this, new Func<decimal, Task>(v => OnAllocationAmountChanged(alloc, v))));
                                    cell.AddComponentParameter(314, "Label", "Monto");
                                    cell.AddComponentParameter(315, "Format", "N" + DecimalPlacesFor(alloc.CurrencyId));
                                    cell.CloseComponent();
                                }));
                                line.CloseComponent();

                                // Deleting is offered only with several destinations.
                                // RemoveAllocation would add an empty one back anyway if the last
                                // one were removed.
                                if (_allocations.Count > 1)
                                {
                                    line.OpenComponent<MudIconButton>(317);
                                    line.AddComponentParameter(318, "Icon", Icons.Material.Filled.Delete);
                                    line.AddComponentParameter(319, "Size", MudBlazor.Size.Small);
                                    line.AddComponentParameter(320, "Color", MudBlazor.Color.Error);
                                    line.AddComponentParameter(321, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAllocation(alloc)));
                                    line.CloseComponent();
                                }
                            }
                        }));
                        form.CloseComponent();

                        // Destino en otra moneda: cuánto cancela del neto, en la moneda del recibo.
                        if (alloc.CurrencyId.HasValue && alloc.CurrencyId != _currencyId)
                        {
                            form.OpenComponent<MudNumericField<decimal>>(322);
                            form.AddComponentParameter(323, "Value", alloc.SettledAmount ?? 0m);
                            form.AddComponentParameter(324, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => { alloc.SettledAmount = v; StateHasChanged(); }));
                            form.AddComponentParameter(325, "Label", "Equivalente en " + CurrencySymbolFor(_currencyId));
                            form.AddComponentParameter(326, "Format", "N" + ReceiptDecimalPlaces);
                            form.AddComponentParameter(327, "Class", "mb-2");
                            form.AddComponentParameter(328, "HelperText", "Cuanto de este destino cancela del neto (moneda del recibo).");
                            form.CloseComponent();
                        }
                    }

                    form.OpenComponent<MudStack>(329);
                    form.AddComponentParameter(330, "Row", true);
                    form.AddComponentParameter(331, "AlignItems", AlignItems.Center);
                    form.AddComponentParameter(332, "Justify", Justify.FlexEnd);
                    form.AddAttribute(333, "ChildContent", (RenderFragment)(actions =>
                    {
                        actions.OpenComponent<MudButton>(334);
                        actions.AddComponentParameter(335, "Size", MudBlazor.Size.Small);
                        actions.AddComponentParameter(336, "Variant", Variant.Outlined);
                        actions.AddComponentParameter(337, "StartIcon", Icons.Material.Filled.Add);
                        actions.AddComponentParameter(338, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAllocation));
                        actions.AddAttribute(339, "ChildContent", (RenderFragment)(text => text.AddContent(340, "Agregar otro destino")));
                        actions.CloseComponent();
                    }));
                    form.CloseComponent();
                }

                // Notes are optional and saved as entered. CopyFromAsync clears them when a
                // receipt is copied.
                form.OpenComponent<MudTextField<string>>(341);
                form.AddComponentParameter(342, "Label", "Notas");
                form.AddComponentParameter(343, "Lines", 2);
                form.AddComponentParameter(344, "Value", _notes);
                form.AddComponentParameter(345, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _notes = value));
                form.CloseComponent();

                // Shows only the latest message from SaveAsync; the other handlers neither set nor
                // clear it.
                if (!string.IsNullOrEmpty(_error))
                {
                    form.OpenComponent<MudAlert>(346);
                    form.AddComponentParameter(347, "Severity", Severity.Error);
                    form.AddAttribute(348, "ChildContent", (RenderFragment)(alert => alert.AddContent(349, _error)));
                    form.CloseComponent();
                }

                // FormActions receives the save and cancel callbacks. Cancel calls Flow.Done
                // without saving and without disposing _changes.
                form.OpenComponent<FormActions>(350);
                form.AddComponentParameter(351, "OnSave", EventCallback.Factory.Create(this, SaveAsync));
                form.AddComponentParameter(352, "OnCancel", EventCallback.Factory.Create(this, Cancel));
                form.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lookups load first because LoadReceiptAsync resolves the payee from _payees, and rendering
    /// needs currencies for symbols and decimal places.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Only active accounts are offered as destinations. Categories are loaded unfiltered and
        // filtered later, when the category tree is built.
        _accounts = (await UnitOfWork.Accounts.FindAsync(a => a.IsActive)).ToList();
        _categories = (await UnitOfWork.Categories.GetAllAsync()).ToList();
        // Favorites first, then by display name, the same order kept by the employer create and
        // edit handlers.
        _payees = (await UnitOfWork.Payees.GetAllAsync())
            .OrderByDescending(p => p.IsFavorite).ThenBy(p => p.DisplayName).ToList();
        _institutionsById = (await UnitOfWork.Institutions.GetAllAsync()).ToDictionary(i => i.Id);
        _currencies = (await UnitOfWork.Currencies.GetAllAsync())
            .Where(c => c.IsActive).OrderBy(c => c.Code).ToList();
        // The default receipt currency is the active currency flagged IsDefault, else the first
        // active one by code. It is null when no currency is active, and SaveAsync then rejects
        // the form.
        _currencyId = (_currencies.FirstOrDefault(c => c.IsDefault) ?? _currencies.FirstOrDefault())?.Id;

        if (_isEdit)
        {
            var receipt = await PaycheckService.GetByIdAsync(Id!.Value);
            // An id with no receipt sends the user back to the list. The method returns before
            // _loading is cleared, so the form is never rendered for that id.
            if (receipt is null)
            {
                Flow.ReplaceWith("/paychecks");
                return;
            }
            await LoadReceiptAsync(receipt);
        }
        else
        {
            // A new receipt starts with one empty item and the service's default deposit category.
            _items.Add(new PaycheckItemRow());
            _depositCategoryId = await PaycheckService.GetDefaultDepositCategoryIdAsync();
        }

        _loading = false;
        // Change tracking starts after the initial data is in place and before the from copy below
        // is applied. Snapshot is passed as a delegate, so it is evaluated whenever Flow calls it,
        // not once here.
        _changes = Flow.TrackChanges(Snapshot);

        // Alta a partir de otro recibo (?from=).
        if (!_isEdit && FromId is Guid fromId)
        {
            var source = await PaycheckService.GetByIdAsync(fromId);
            if (source is not null)
                await CopyFromAsync(source);
        }
    }

    // Solo los activos (ADR-0012), más el ya elegido aunque esté inactivo.
    private IEnumerable<Payee> SelectablePayees => _payees.Where(p => p.IsActive || p.Id == _selectedPayee?.Id);

    // Filtra la lista de opciones al escribir; lo tipeado queda para el alta rápida.
    private Task<IEnumerable<Payee>> SearchPayees(string search, CancellationToken _)
    {
        // Each search records the typed text so QuickCreatePayeeAsync can pass it to the dialog.
        // Blank text returns the full selectable list; otherwise DisplayName is matched as a
        // case-insensitive substring.
        _payeeSearch = search ?? string.Empty;
        if (string.IsNullOrWhiteSpace(search)) return Task.FromResult(SelectablePayees);
        return Task.FromResult(SelectablePayees.Where(p => p.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)));
    }

    private async Task EditPayeeAsync()
    {
        if (_selectedPayee is null) return;
        // A null result leaves everything unchanged. Otherwise the matching entry is replaced, the
        // list is re-sorted, the updated payee is selected and _payeeSelectorVersion is bumped so
        // the autocomplete is rebuilt.
        var updated = await QuickCreate.EditPayeeAsync(DialogService, _selectedPayee);
        if (updated is null) return;
        _payees = _payees.Select(p => p.Id == updated.Id ? updated : p)
                         .OrderByDescending(p => p.IsFavorite).ThenBy(p => p.DisplayName).ToList();
        _selectedPayee = updated;
        _payeeSelectorVersion++;
    }

    private async Task QuickCreatePayeeAsync()
    {
        // The typed text is offered only when no employer is selected, so an existing selection's
        // text is not reused. The payee type is fixed to Employer.
        var payee = await QuickCreate.PayeeAsync(
            DialogService,
            search: _selectedPayee is null ? _payeeSearch : null,
            forcedType: PayeeType.Employer);
        if (payee is null) return;
        // The payee is added only if its id is not already listed, then the list is re-sorted with
        // favorites first. Either way it becomes the selection.
        if (_payees.All(p => p.Id != payee.Id))
        {
            _payees.Add(payee);
            _payees = _payees.OrderByDescending(p => p.IsFavorite).ThenBy(p => p.DisplayName).ToList();
        }
        _selectedPayee = payee;
    }

    // El renglon sigue abierto y el concepto seleccionado: crear la subcategoria no pierde lo tipeado ni obliga a volver a combinar.
    private async Task QuickCreateCategoryAsync(PaycheckItemRow row, string? search)
    {
        // After the dialog, the whole category list is reloaded so the new category appears in
        // CategorySelectItems. Then the row gets the new id.
        var categoryId = await QuickCreate.CategoryAsync(DialogService, _categories, search);
        if (categoryId is null) return;
        _categories = (await UnitOfWork.Categories.GetAllAsync()).ToList();
        row.CategoryId = categoryId;
    }

    /// <summary>
    /// Offers each active currency as "code (symbol)", rebuilt on every read.
    /// CurrencySelectItemsFor does the same for one account's currencies and skips ids that are not
    /// among the active currencies.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> CurrencySelectItems =>
        [.. _currencies.Select(c => new SelectOption<Guid?>(c.Id, $"{c.Code} ({c.Symbol})"))];

    // Opciones de moneda filtradas por las que usa la cuenta (ADR-0014 D5).
    private IReadOnlyList<SelectOption<Guid?>> CurrencySelectItemsFor(List<AccountCurrency> accountCurrencies) =>
    [
        .. accountCurrencies
            .Select(ac => _currencies.FirstOrDefault(c => c.Id == ac.CurrencyId))
            .Where(c => c is not null)
            .Select(c => new SelectOption<Guid?>(c!.Id, $"{c.Code} ({c.Symbol})"))
    ];

    // "$" por si no hay moneda elegida o no está en el catálogo.
    private string CurrencySymbolFor(Guid? currencyId) =>
        _currencies.FirstOrDefault(c => c.Id == currencyId)?.Symbol ?? "$";

    /// <summary>
    /// Falls back to two decimals when no currency is chosen or the id is not active. It feeds
    /// ReceiptDecimalPlaces, each destination's amount format and LinkedSummary.
    /// </summary>
    private int DecimalPlacesFor(Guid? currencyId) =>
        _currencies.FirstOrDefault(c => c.Id == currencyId)?.DecimalPlaces ?? 2;

    // Árbol de categorías activas, agrupado en Ingresos / Egresos / Sistema.
    private IReadOnlyList<SelectOption<Guid?>> CategorySelectItems
    {
        get
        {
            // The first entry has a null value, so choosing it clears the category. The group
            // titles added below also carry null values.
            var items = new List<SelectOption<Guid?>> { new(null, "— Sin categoria —") };

            // Roots are split three ways: system categories, and non-system ones by whether their
            // group is Income. Non-root categories reach the list only through their parent.
            var expenseRoots = _categories
                .Where(c => !c.IsDeleted && c.IsActive && c.ParentCategoryId is null && !c.IsSystem && c.Group != CategoryGroup.Income)
                .OrderBy(c => c.Name).ToList();
            var incomeRoots = _categories
                .Where(c => !c.IsDeleted && c.IsActive && c.ParentCategoryId is null && !c.IsSystem && c.Group == CategoryGroup.Income)
                .OrderBy(c => c.Name).ToList();
            var systemRoots = _categories
                .Where(c => !c.IsDeleted && c.IsActive && c.ParentCategoryId is null && c.IsSystem)
                .OrderBy(c => c.Name).ToList();

            // The output order is Ingresos, Egresos, Sistema, and an empty group adds no title.
            // Example: roots Salary (income) and Food (expense) with child Groceries yield: none
            // entry, Ingresos, Salary, Egresos, Food, then Groceries at depth 1.
            if (incomeRoots.Count > 0)
            {
                items.Add(new SelectOption<Guid?>(null, "Ingresos", 0, false, true));
                foreach (var cat in incomeRoots)
                    AppendCategorySubtree(cat, 0, items);
            }

            if (expenseRoots.Count > 0)
            {
                items.Add(new SelectOption<Guid?>(null, "Egresos", 0, false, true));
                foreach (var cat in expenseRoots)
                    AppendCategorySubtree(cat, 0, items);
            }

            if (systemRoots.Count > 0)
            {
                items.Add(new SelectOption<Guid?>(null, "Sistema", 0, false, true));
                foreach (var cat in systemRoots)
                    AppendCategorySubtree(cat, 0, items);
            }

            return items;
        }
    }

    /// <summary>
    /// Depth first: the category is added at its depth, then its active, non-deleted children by
    /// name, each one level deeper. hasChildren uses the same filter, so it is true only if some
    /// child will be listed. Children are not checked for IsSystem, so a subtree stays under its
    /// root's group.
    /// </summary>
    private void AppendCategorySubtree(Category cat, int depth, List<SelectOption<Guid?>> items)
    {
        var hasChildren = _categories.Any(c => !c.IsDeleted && c.IsActive && c.ParentCategoryId == cat.Id);
        items.Add(new SelectOption<Guid?>(cat.Id, cat.Name, depth, hasChildren, false, null, false, null, cat.Color));
        foreach (var child in _categories
                     .Where(c => !c.IsDeleted && c.IsActive && c.ParentCategoryId == cat.Id)
                     .OrderBy(c => c.Name))
            AppendCategorySubtree(child, depth + 1, items);
    }

    // Cuentas agrupadas por institución; el encabezado solo aparece si hay más de una.
    private IReadOnlyList<SelectOption<Guid?>> AccountSelectItems()
    {
        var pool = _accounts;
        var items = new List<SelectOption<Guid?>>();
        // Groups accounts by institution and orders the groups by institution name. A group whose
        // institution is not in the lookup sorts under an empty name, ahead of the named ones.
        var groups = pool
            .GroupBy(a => a.InstitutionId)
            .OrderBy(g => _institutionsById.TryGetValue(g.Key, out var inst) ? inst.Name : string.Empty)
            .ToList();
        // With a single institution no header is emitted, and accounts appear directly.
        var showHeaders = groups.Count > 1;

        foreach (var group in groups)
        {
            // A missing institution falls back to "Sin institucion", a fixed background color and
            // the AccountBalance icon. The icon foreground is derived from the background by
            // InstitutionHelper.
            var institution = _institutionsById.TryGetValue(group.Key, out var found) ? found : null;
            var instName = institution?.Name ?? "Sin institucion";
            var instBg = institution?.Color ?? "#607D8B";
            var instIcon = institution is not null
                ? InstitutionHelper.ResolveIcon(institution)
                : Icons.Material.Filled.AccountBalance;
            var instFg = InstitutionHelper.GetIconForeColor(instBg);

            if (showHeaders)
                items.Add(new SelectOption<Guid?>(null, instName, 0, false, true, null, true, instIcon, instBg, instFg));

            // Only root accounts of the group start a walk; their children are reached through
            // AppendAccountSubtree.
            foreach (var acc in pool
                         .Where(a => a.InstitutionId == group.Key && a.ParentAccountId is null)
                         .OrderBy(a => a.Name))
                AppendAccountSubtree(acc, 0, items, pool, instName, instIcon, instBg, instFg);
        }

        return items;
    }

    /// <summary>
    /// Same depth-first walk as for categories, but over the given pool, carrying the institution's
    /// name, icon and colors onto every descendant. Children are matched only by parent id, not by
    /// institution.
    /// </summary>
    private void AppendAccountSubtree(Account acc, int depth, List<SelectOption<Guid?>> items, List<Account> pool,
        string instName, string instIcon, string instBg, string instFg)
    {
        var hasChildren = pool.Any(a => a.ParentAccountId == acc.Id);
        items.Add(new SelectOption<Guid?>(acc.Id, acc.Name, depth, hasChildren, false, instName, false, instIcon, instBg, instFg));
        foreach (var child in pool.Where(a => a.ParentAccountId == acc.Id).OrderBy(a => a.Name))
            AppendAccountSubtree(child, depth + 1, items, pool, instName, instIcon, instBg, instFg);
    }

    private async Task CopyFromPreviousAsync()
    {
        // Del mismo beneficiario si hay uno elegido (el patron del mes a mes); si no, del ultimo del usuario.
        var previous = (await PaycheckService.GetRecentAsync(_selectedPayee?.Id, 1)).FirstOrDefault();
        // With no previous receipt the form is left untouched, and a snackbar names the employer
        // when one is selected.
        if (previous is null)
        {
            Snackbar.Add(_selectedPayee is null
                ? "No hay recibos anteriores para copiar."
                : $"No hay recibos anteriores de {_selectedPayee.DisplayName}.", Severity.Info);
            return;
        }

        // The recent entry is used only for its id. The full receipt is fetched again, and if it
        // cannot be found the method returns without a message.
        var source = await PaycheckService.GetByIdAsync(previous.Id);
        if (source is null) return;

        await CopyFromAsync(source);
        Snackbar.Add($"Copiado del recibo del {source.Date:dd/MM/yyyy}. Revisá los importes antes de guardar.", Severity.Info);
    }

    // La copia toma todo el recibo, lo pasa al mes siguiente y deja las notas vacías.
    private async Task CopyFromAsync(PaycheckReceipt source)
    {
        // Reuses the edit loader, so items, destinations, currency, payee and deposit category
        // come from the source. The date then moves one month ahead; AddMonths clamps to the
        // month's last day, so 31 January becomes 28 or 29 February.
        await LoadReceiptAsync(source);
        _date = source.Date.AddMonths(1);
        _notes = null;
    }

    /// <summary>
    /// Builds a fingerprint of the form for Flow.TrackChanges. Items with no description, zero
    /// amount and no category are left out, as are destinations with neither account nor amount, so
    /// adding or removing blank rows leaves the fingerprint unchanged.
    /// </summary>
    private string Snapshot() => FormSnapshot.Of(
        _date, _selectedPayee?.Id, _notes, _currencyId, _depositCategoryId, _linkedTransaction?.Id,
        // Conceptos con algo cargado.
        string.Join(";", _items.Where(i => !string.IsNullOrWhiteSpace(i.Description) || i.Amount != 0 || i.CategoryId is not null)
            .Select(i => FormSnapshot.Of(i.Description, i.Amount, i.CategoryId))),
        // Destinos con cuenta o monto.
        string.Join(";", _allocations.Where(a => a.AccountId is not null || a.Amount != 0)
            .Select(a => FormSnapshot.Of(a.AccountId, a.CurrencyId, a.Amount, a.SettledAmount))));

    private async Task OnReceiptCurrencyChanged(Guid? currencyId)
    {
        // The new currency is stored before recalculating, because RecalcAllocationSettledAsync
        // compares each destination against _currencyId. A destination now in the receipt currency
        // gets SettledAmount null.
        _currencyId = currencyId;
        // Each destination's equivalent is recomputed against the new receipt currency.
        foreach (var alloc in _allocations)
            await RecalcAllocationSettledAsync(alloc);
        StateHasChanged();
    }

    private async Task OnAllocationAccountChanged(PaycheckAllocationRow alloc, Guid? accountId)
    {
        // The account is stored first, then its currencies are loaded for the picker. If the
        // account holds the receipt currency, that currency is kept; otherwise the primary one is
        // used, else the first, else null. Example: an account holding only a foreign currency
        // gets it, and an equivalent is computed.
        alloc.AccountId = accountId;

        // Cargar monedas de la nueva cuenta y elegir la principal si existe.
        alloc.AvailableCurrencies = accountId is Guid aid
            ? (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == aid)).ToList()
            : [];

        var primary = alloc.AvailableCurrencies.FirstOrDefault(ac => ac.IsPrimary)
                      ?? alloc.AvailableCurrencies.FirstOrDefault();
        alloc.CurrencyId = _currencyId is Guid rid && alloc.AvailableCurrencies.Any(ac => ac.CurrencyId == rid)
            ? _currencyId
            : primary?.CurrencyId;

        await RecalcAllocationSettledAsync(alloc);
    }

    private async Task OnAllocationCurrencyChanged(PaycheckAllocationRow alloc, Guid? currencyId)
    {
        // The currency is stored and the equivalent recomputed against the receipt currency.
        alloc.CurrencyId = currencyId;
        await RecalcAllocationSettledAsync(alloc);
    }

    private async Task OnAllocationAmountChanged(PaycheckAllocationRow alloc, decimal amount)
    {
        // The amount is stored before recalculating, since the equivalent is derived from it.
        alloc.Amount = amount;
        await RecalcAllocationSettledAsync(alloc);
    }

    /// <summary>
    /// Recalcula SettledAmount al cambiar monto o moneda.
    /// Si la moneda es igual a la del recibo → null. Si no → amount × rate.
    /// </summary>
    private async Task RecalcAllocationSettledAsync(PaycheckAllocationRow alloc)
    {
        // An equivalent applies only to a foreign destination. When either currency is missing or
        // both are equal, SettledAmount becomes null and the method re-renders without fetching a
        // rate.
        if (_currencyId is null || alloc.CurrencyId is null || alloc.CurrencyId == _currencyId)
        {
            alloc.SettledAmount = null;
            StateHasChanged();
            return;
        }

        // Example: an amount of 100 at a rate of 950.5, with a two-decimal receipt currency, gives
        // 95050.00. Math.Round on decimal rounds midpoints to even. With no rate, the amount is
        // copied unchanged as a one-to-one equivalent.
        var rate = await ExchangeRateService.GetRateAsync(alloc.CurrencyId.Value, _currencyId.Value);
        alloc.SettledAmount = rate is not null
            ? Math.Round(alloc.Amount * rate.Value, ReceiptDecimalPlaces)
            : alloc.Amount; // fallback 1:1 si no hay rate cargado

        StateHasChanged();
    }

    /// <summary>
    /// Appends a blank item row; it only counts toward the totals once it has a non-zero amount.
    /// </summary>
    private void AddItem() => _items.Add(new PaycheckItemRow());

    /// <summary>
    /// Removal is by reference. An emptied list is refilled with one blank row, so the item editor
    /// never disappears.
    /// </summary>
    private void RemoveItem(PaycheckItemRow row)
    {
        _items.Remove(row);
        if (_items.Count == 0)
            _items.Add(new PaycheckItemRow());
    }

    private void AddAllocation() => _allocations.Add(new PaycheckAllocationRow());

    /// <summary>
    /// Same rule for destinations: removing the last one leaves a fresh empty destination in its
    /// place.
    /// </summary>
    private void RemoveAllocation(PaycheckAllocationRow row)
    {
        _allocations.Remove(row);
        if (_allocations.Count == 0)
            _allocations.Add(new PaycheckAllocationRow());
    }

    /// <summary>
    /// Checks run in a fixed order: date, currency, items, descriptions, net, then destinations.
    /// Each failure sets _error and returns without saving, so only the first problem is reported.
    /// </summary>
    private async Task SaveAsync()
    {
        _error = string.Empty;

        if (_date is null)
        {
            _error = "La fecha es obligatoria.";
            return;
        }

        if (_currencyId is null)
        {
            _error = "Seleccioná la moneda del recibo.";
            return;
        }

        // Rows with a zero amount are dropped before validation and saving, so blank rows never
        // reach the service. The description check applies only to the rows kept.
        var items = _items.Where(i => i.Amount != 0).ToList();

        if (items.Count == 0)
        {
            _error = "Agregá al menos un concepto con monto distinto de cero.";
            return;
        }

        if (items.Any(i => string.IsNullOrWhiteSpace(i.Description)))
        {
            _error = "Cada concepto necesita descripción.";
            return;
        }

        // Example: items of 1000 and -1200 give -200 and are rejected. Only a positive net passes.
        var net = items.Sum(i => i.Amount);
        if (net <= 0)
        {
            _error = "El neto (suma de todos los conceptos) debe ser mayor a cero.";
            return;
        }

        // Vinculado a un depósito: los destinos vienen de sus líneas y se guardan tal cual (ADR-0014 D7).
        if (_linkedTransaction is not null)
            _allocations = _linkedLines.Select(l => new PaycheckAllocationRow
            {
                AccountId = l.AccountId,
                CurrencyId = l.CurrencyId,
                Amount = l.Amount,
                SettledAmount = l.SettledAmount
            }).ToList();

        // For a linked deposit the rows were just rebuilt from its lines, so these account and
        // currency checks apply to those lines.
        if (_allocations.Any(a => a.AccountId is null))
        {
            _error = "Seleccioná la cuenta de cada destino.";
            return;
        }

        if (_allocations.Any(a => a.CurrencyId is null))
        {
            _error = "Seleccioná la moneda de cada destino.";
            return;
        }

        // Un solo destino y en la moneda del recibo: se asigna el neto, no dejar la validación trabada.
        if (_linkedTransaction is null && _allocations.Count == 1 && _allocations[0].CurrencyId == _currencyId)
            _allocations[0].Amount = net;

        // Runs after the single-destination fill, so a lone receipt-currency destination passes
        // with the net. Any other destination, foreign ones included, needs its own positive
        // amount.
        if (_allocations.Any(a => a.Amount <= 0))
        {
            _error = "Cada destino debe tener un monto mayor a cero.";
            return;
        }

        try
        {
            // CreatedByUserId falls back to Guid.Empty when AuthService has no user id. In edit
            // mode only the date, currency, payee and notes of this object are passed on.
            var receipt = new PaycheckReceipt
            {
                Date = _date.Value,
                CurrencyId = _currencyId.Value,
                PayeeId = _selectedPayee?.Id,
                Notes = _notes,
                CreatedByUserId = AuthService.UserId ?? Guid.Empty
            };

            var newItems = items.Select(r => new PaycheckItem
            {
                Description = r.Description,
                Amount = r.Amount,
                CategoryId = r.CategoryId
            }).ToList();

            // SettledAmount is forced to null for destinations in the receipt currency, even if
            // the row still held a value.
            var newAllocations = _allocations.Select(a => new PaycheckAllocation
            {
                AccountId = a.AccountId!.Value,
                CurrencyId = a.CurrencyId!.Value,
                Amount = a.Amount,
                // Si la moneda del destino == moneda del recibo, SettledAmount queda null (Settled no aplica).
                SettledAmount = a.CurrencyId == _currencyId ? null : a.SettledAmount
            }).ToList();

            // Edit passes the fields separately, plus the deposit category. Create passes the
            // receipt object and the linked transaction id, which is null when nothing is linked.
            if (_isEdit)
            {
                await PaycheckService.UpdateAsync(Id!.Value, receipt.Date, receipt.CurrencyId,
                    receipt.PayeeId, receipt.Notes, newItems, newAllocations, _depositCategoryId);
            }
            else
            {
                await PaycheckService.CreateAsync(receipt, newItems, newAllocations, _depositCategoryId,
                    _linkedTransaction?.Id);
            }

            // Reached only when the service call returned. An exception skips navigation, keeps
            // the form as it is and shows the exception message in the error alert.
            _changes?.Dispose();
            Flow.Done();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private void Cancel() => Flow.Done();

    /// <summary>
    /// Used both when editing and when copying. It overwrites date, currency, notes, payee, items,
    /// destinations and deposit category, and leaves _linkedTransaction and _linkedLines as they
    /// were.
    /// </summary>
    private async Task LoadReceiptAsync(PaycheckReceipt receipt)
    {
        _date = receipt.Date;
        _currencyId = receipt.CurrencyId;
        _notes = receipt.Notes;

        // A payee that is not in the loaded list, or a null PayeeId, leaves no employer selected.
        _selectedPayee = _payees.FirstOrDefault(p => p.Id == receipt.PayeeId);

        // Soft-deleted items are skipped. An empty result gets one blank row, so the editor still
        // shows a line.
        _items = receipt.Items
            .Where(i => !i.IsDeleted)
            .Select(i => new PaycheckItemRow
            {
                Description = i.Description,
                Amount = i.Amount,
                CategoryId = i.CategoryId
            })
            .ToList();

        if (_items.Count == 0)
            _items.Add(new PaycheckItemRow());

        _allocations = [];

        // Soft-deleted destinations are skipped. Each remaining one queries its account's
        // currencies so the picker can show them, and amounts and equivalents are restored as
        // stored rather than recalculated.
        foreach (var alloc in receipt.Allocations.Where(a => !a.IsDeleted))
        {
            var row = new PaycheckAllocationRow
            {
                AccountId = alloc.AccountId,
                CurrencyId = alloc.CurrencyId,
            };

            row.AvailableCurrencies = (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == alloc.AccountId)).ToList();
            row.Amount = alloc.Amount;
            row.SettledAmount = alloc.SettledAmount;

            _allocations.Add(row);
        }

        if (_allocations.Count == 0)
            _allocations.Add(new PaycheckAllocationRow());

        // The deposit category is resolved by the service from the stored receipt.
        _depositCategoryId = await PaycheckService.GetDepositCategoryIdAsync(receipt);
    }

    /// <summary>Nueva categoría (opcionalmente subcategoría) sin salir del formulario; queda precargada.</summary>
    private async Task QuickCreateDepositCategoryAsync(string? search)
    {
        // Mirrors QuickCreateCategoryAsync: the category list is reloaded so the new one appears,
        // then it becomes the deposit category.
        var categoryId = await QuickCreate.CategoryAsync(DialogService, _categories, search);
        if (categoryId is null) return;
        _categories = (await UnitOfWork.Categories.GetAllAsync()).ToList();
        _depositCategoryId = categoryId;
    }

    private async Task LinkDepositAsync()
    {
        // The dialog receives the receipt date, or today when the date has been cleared.
        var dialogParams = new DialogParameters<LinkDepositDialog>
        {
            { x => x.ReceiptDate, _date ?? DateTime.Today }
        };

        var dialog = await DialogService.ShowAsync<LinkDepositDialog>(
            "Vincular depósito",
            dialogParams,
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });

        var result = await dialog.Result;
        // Returns without changes on cancel or when the result data is not a guid.
        if (result is null || result.Canceled || result.Data is not Guid transactionId) return;

        // The transaction and its non-deleted lines are loaded separately. Each line then becomes
        // a destination with its account, currency, amount and equivalent.
        _linkedTransaction = await UnitOfWork.Transactions.GetByIdAsync(transactionId);

        _linkedLines = (await UnitOfWork.TransactionLines.FindAsync(l => l.TransactionId == transactionId && !l.IsDeleted)).ToList();

        _allocations = _linkedLines.Select(l => new PaycheckAllocationRow
        {
            AccountId = l.AccountId,
            CurrencyId = l.CurrencyId,
            Amount = l.Amount,
            SettledAmount = l.SettledAmount
        }).ToList();

        // The deposit's payee is adopted only when no employer is chosen yet and that payee is in
        // the loaded list.
        if (_linkedTransaction?.PayeeId is Guid payeeId && _selectedPayee is null)
            _selectedPayee = _payees.FirstOrDefault(p => p.Id == payeeId);

        // ??= keeps an existing deposit category; otherwise the category of the first line that
        // has one is used.
        _depositCategoryId ??= _linkedLines.FirstOrDefault(l => l.CategoryId is not null)?.CategoryId;
    }

    private void UnlinkDeposit()
    {
        // Unlinking discards the deposit's lines and restarts with one empty destination. A payee
        // or deposit category taken from the deposit stays selected.
        _linkedTransaction = null;
        _linkedLines = [];
        _allocations = [new PaycheckAllocationRow()];
    }

    /// <summary>
    /// Example: lines of 500 and 300 in one currency and 20 in another give two parts, 800 and 20,
    /// joined by " + ", each with its own currency's symbol and decimals.
    /// </summary>
    private string LinkedSummary => string.Join(" + ", _linkedLines
        .GroupBy(l => l.CurrencyId)
        .Select(g => $"{CurrencySymbolFor(g.Key)} {CurrencyFormatting.ToCurrencyString(g.Sum(l => l.Amount), DecimalPlacesFor(g.Key))}"));

    /// <summary>
    /// Editable state of one item. Description defaults to empty, so an untouched row fails the
    /// null-or-whitespace check once it has an amount.
    /// </summary>
    private sealed class PaycheckItemRow
    {
        public decimal Amount { get; set; }
        public Guid? CategoryId { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Editable state of one destination. Amount is in the destination currency, and SettledAmount
    /// is its value in the receipt currency, null when the two currencies match.
    /// AvailableCurrencies only feeds the picker and is never saved.
    /// </summary>
    private sealed class PaycheckAllocationRow
    {
        public Guid? AccountId { get; set; }
        public Guid? CurrencyId { get; set; }
        public decimal Amount { get; set; }
        public decimal? SettledAmount { get; set; }
        public List<AccountCurrency> AvailableCurrencies { get; set; } = [];
    }
}
