/*
 * Blazor component, with its render tree built in code, that creates a purchase made of item rows
 * or edits one. On creation it can also record how the purchase was paid. OnInitializedAsync loads
 * active accounts, categories, payees, institutions and active currencies. It then fills the
 * fields from the stored purchase or from query-string presets, and only after that starts change
 * tracking through Snapshot. The render methods read the private fields, and the event callbacks
 * write them. Every change that affects money (item amounts, purchase currency, payment account or
 * payment currency) ends in RecalculateAccountPaymentAmountAsync, which keeps the amount taken
 * from the account in line with the items total. SaveAsync validates the fields and stores the
 * purchase through PurchaseService. For a new purchase it then creates either an installment plan
 * or a single debit transaction, saves deferred attachments and navigates away.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Shared;
using Lansanex.MyFinances.Maui.Shared.Attachments;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices;
using MudBlazor;
using System.Globalization;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Purchases;

/// <summary>
/// Without a route id the form creates a purchase; with a guid segment it edits one.
/// OnInitializedAsync derives _isEdit from whether Id has a value.
/// </summary>
[Route("/purchases/new")]
[Route("/purchases/{Id:guid}/edit")]
public class PurchaseForm : ComponentBase
{
    [Parameter] public Guid? Id { get; set; }

    /// <summary>
    /// Used only on create, to preselect the payment account and the payment method. It is ignored
    /// when it matches no active account.
    /// </summary>
    [SupplyParameterFromQuery(Name = "accountId")]
    public Guid? PreselectedAccountId { get; set; }

    /// <summary>
    /// Parsed only in the exact yyyy-MM-dd form. Any other text leaves the purchase date at today.
    /// </summary>
    [SupplyParameterFromQuery(Name = "date")]
    public string? PreselectedDate { get; set; }

    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IAuthService AuthService { get; set; } = default!;
    [Inject] private NavigationFlowService Flow { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ExchangeRateService ExchangeRateService { get; set; } = default!;
    [Inject] private TransactionService TransactionService { get; set; } = default!;
    [Inject] private InstallmentService InstallmentService { get; set; } = default!;
    [Inject] private PurchaseService PurchaseService { get; set; } = default!;
    /// <summary>
    /// Repository access for the lookup lists, for the currencies of the chosen payment account and
    /// for reloading the card account at save time.
    /// </summary>
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = default!;

    /// <summary>
    /// Purchase date. It becomes null only when the picker is cleared, and SaveAsync rejects that.
    /// </summary>
    private DateTime? _date = DateTime.Today;
    private Payee? _selectedPayee;
    private string? _description;
    private string? _notes;
    /// <summary>
    /// Editable rows. OnInitializedAsync and RemoveItem both keep at least one row, so there is
    /// always a row to type into.
    /// </summary>
    private List<PurchaseItemRow> _items = new();

    private Guid? _currencyId;
    /// <summary>
    /// Becomes true once the user picks the purchase currency. From then on, choosing a payment
    /// account no longer overwrites _currencyId.
    /// </summary>
    private bool _currencyOverridden;
    private List<Currency> _currencies = new();

    private PaymentMethod _paymentMethod = PaymentMethod.NotPaidYet;
    /// <summary>
    /// Set only through OnPaymentAccountChanged, so the list of account currencies and the payment
    /// currency always match it.
    /// </summary>
    private Guid? _paymentAccountId;

    private int _installmentCount = 1;
    /// <summary>
    /// True after the first installment date is picked by hand. It stops OnPurchaseDateChanged from
    /// copying the purchase date into that field. SetPayment clears it.
    /// </summary>
    private bool _firstInstallmentDateOverridden;
    private DateTime? _firstInstallmentDate = DateTime.Today;

    /// <summary>
    /// Amount debited from the payment account, in that account's currency. It equals ItemsTotal
    /// unless the two currencies differ; then it holds the converted value, which the user can
    /// still edit.
    /// </summary>
    private decimal _accountPaymentAmount;
    /// <summary>
    /// Payment currency. OnPaymentAccountChanged picks it from _paymentAccountCurrencies, or leaves
    /// it null when no account is chosen.
    /// </summary>
    private Guid? _paymentCurrencyId;

    /// <summary>
    /// Currencies the selected payment account works in. When there is more than one, the payment
    /// currency select is shown.
    /// </summary>
    private List<AccountCurrency> _paymentAccountCurrencies = new();
    private List<Account> _accounts = new();
    private List<Category> _categories = new();
    private List<Payee> _payees = new();
    /// <summary>
    /// Institutions keyed by id, used to group and style the account options. Accounts whose
    /// institution id is not found fall into a fallback group.
    /// </summary>
    private Dictionary<Guid, Institution> _institutionsById = new();

    /// <summary>
    /// While true, the render stops after the title and a spinner, so the form never shows
    /// half-loaded lists.
    /// </summary>
    private bool _loading = true;
    private string _error = string.Empty;
    private bool _isEdit;
    private string _payeeSearch = string.Empty;
    /// <summary>
    /// Handle returned by Flow.TrackChanges. It is disposed after a successful save, before
    /// navigating.
    /// </summary>
    private IDisposable? _changes;
    /// <summary>
    /// Captured reference to the attachments component. It is needed to save pending files once the
    /// purchase id exists, and its Signature feeds Snapshot.
    /// </summary>
    private PurchaseAttachments? _attachments;

    // Combo de comercio: se recrea al editar el comercio de un registro (el select
    // no actualiza la etiqueta de un ítem ya elegido por su cuenta).
    private int _payeeSelectorVersion;

    /// <summary>
    /// Counts offered as shortcut buttons. Other counts are typed into the numeric field, whose
    /// range is 1 to 48.
    /// </summary>
    private static readonly int[] QuickInstallmentCounts = [1, 3, 6, 12];

    /// <summary>
    /// Payment choices on create. Only CashDebit and CreditCard produce payment records when
    /// saving.
    /// </summary>
    private enum PaymentMethod
    {
        CashDebit = 0,
        CreditCard = 1,
        NotPaidYet = 2
    }

    /// <summary>
    /// Mutable row model. Id is null for rows added in this form; SaveAsync gives such rows a new
    /// Guid.
    /// </summary>
    private sealed class PurchaseItemRow
    {
        public Guid? Id { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public Guid? CategoryId { get; set; }
    }

    /// <summary>
    /// Sums every row, including blank or zero ones. SaveAsync recomputes its own total from rows
    /// with a positive amount only.
    /// </summary>
    private decimal ItemsTotal => _items.Sum(i => i.Amount);

    /// <summary>
    /// Null when no account is chosen or when the id is not among the loaded active accounts.
    /// </summary>
    private Account? SelectedPaymentAccount => _accounts.FirstOrDefault(a => a.Id == _paymentAccountId);

    /// <summary>
    /// True only when a payment is recorded and both currency ids are set and differ. Example:
    /// purchase in USD and account currency ARS gives true; if either id is null it gives false, so
    /// the rate lookup never runs with a missing id.
    /// </summary>
    private bool NeedsExchangeRate =>
        _paymentMethod != PaymentMethod.NotPaidYet
        && _currencyId.HasValue
        && _paymentCurrencyId.HasValue
        && _paymentCurrencyId.Value != _currencyId.Value;

    /// <summary>
    /// Falls back to "$" when the purchase currency is unset or is not among the active currencies.
    /// </summary>
    private string PurchaseCurrencySymbol =>
        _currencies.FirstOrDefault(c => c.Id == _currencyId)?.Symbol ?? "$";

    private string AccountCurrencySymbol =>
        _currencies.FirstOrDefault(c => c.Id == _paymentCurrencyId)?.Symbol ?? "$";

    /// <summary>
    /// Defaults to 2 decimals. It drives the display format, the installment preview and the
    /// rounding of purchase amounts.
    /// </summary>
    private int PurchaseCurrencyDecimalPlaces =>
        _currencies.FirstOrDefault(c => c.Id == _currencyId)?.DecimalPlaces ?? 2;

    private int PaymentCurrencyDecimalPlaces =>
        _currencies.FirstOrDefault(c => c.Id == _paymentCurrencyId)?.DecimalPlaces ?? 2;

    /// <summary>
    /// Standard numeric format string: "N2" for two decimals, or "N0" for a currency with none.
    /// </summary>
    private string PurchaseAmountFormat => "N" + PurchaseCurrencyDecimalPlaces;
    private string PaymentAmountFormat => "N" + PaymentCurrencyDecimalPlaces;

    private IReadOnlyList<SelectOption<Guid?>> CurrencySelectItems =>
        _currencies
            .Select(c => new SelectOption<Guid?>(c.Id, $"{c.Code} ({c.Symbol})"))
            .ToList();

    /// <summary>
    /// Maps account currencies to options through the loaded active currencies. An account currency
    /// that is not active is left out of the list.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> CurrencySelectItemsFor(
        List<AccountCurrency> accountCurrencies)
    {
        return accountCurrencies
            .Select(ac => _currencies.FirstOrDefault(c => c.Id == ac.CurrencyId))
            .Where(c => c is not null)
            .Select(c => new SelectOption<Guid?>(c!.Id, $"{c.Code} ({c.Symbol})"))
            .ToList();
    }

    /// <summary>
    /// Renders the page title and heading. While loading it adds only a spinner; otherwise it puts
    /// the form inside a paper card at most 640px wide.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var title = _isEdit ? "Editar compra" : "Nueva compra";

        builder.OpenComponent<PageTitle>(0);
        // The browser title becomes, for example, "Nueva compra — My Finances".
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(2, title);
            t.AddContent(3, " — My Finances");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.h5);
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(t => t.AddContent(8, title)));
        builder.CloseComponent();

        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(9);
            builder.AddComponentParameter(10, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(11);
        builder.AddComponentParameter(12, "Class", "pa-4");
        builder.AddComponentParameter(13, "Elevation", 1);
        builder.AddComponentParameter(14, "Style", "max-width:640px;");
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(16);
            paper.AddComponentParameter(17, "Spacing", 3);
            paper.AddComponentParameter(18, "ChildContent", (RenderFragment)BuildFormContent);
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the purchase fields, the item rows, the global description and notes, the payment
    /// section (create only), attachments, any error, and the save and cancel actions. Sequence
    /// numbers here are local to this builder.
    /// </summary>
    private void BuildFormContent(RenderTreeBuilder b)
    {
        b.AddContent(0, SectionTitle("QUÉ COMPRASTE"));

        b.OpenComponent<MudDatePicker>(1);
        b.AddComponentParameter(2, "Date", _date);
        // Goes through OnPurchaseDateChanged instead of setting _date directly, so the first
        // installment date follows the purchase date until it is overridden.
        b.AddComponentParameter(3, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnPurchaseDateChanged));
        b.AddComponentParameter(4, "Label", "Fecha");
        b.AddComponentParameter(5, "Required", true);
        b.CloseComponent();

        b.OpenComponent<MudStack>(6);
        b.AddComponentParameter(7, "Row", true);
        b.AddComponentParameter(8, "AlignItems", AlignItems.Center);
        b.AddComponentParameter(9, "Spacing", 1);
        b.AddComponentParameter(10, "ChildContent", PayeeRow());
        b.CloseComponent();

        b.OpenComponent<SearchableSelect<Guid?>>(11);
        b.AddComponentParameter(12, "Value", _currencyId);
        // OnCurrencyChanged marks the currency as chosen by hand. That ends the mirroring from the
        // payment account and recalculates the account amount.
        b.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnCurrencyChanged));
        b.AddComponentParameter(14, "Label", "Moneda de la compra *");
        b.AddComponentParameter(15, "Items", CurrencySelectItems);
        b.AddComponentParameter(16, "Clearable", false);
        b.CloseComponent();

        b.OpenComponent<MudStack>(17);
        b.AddComponentParameter(18, "Row", true);
        b.AddComponentParameter(19, "AlignItems", AlignItems.Center);
        b.AddComponentParameter(20, "Justify", Justify.SpaceBetween);
        b.AddComponentParameter(21, "Class", "mt-2");
        b.AddComponentParameter(22, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(0);
            header.AddComponentParameter(1, "Typo", Typo.subtitle2);
            header.AddComponentParameter(2, "ChildContent", (RenderFragment)(t => t.AddContent(3, "Ítems")));
            header.CloseComponent();

            header.OpenComponent<MudText>(4);
            header.AddComponentParameter(5, "Typo", Typo.h6);
            header.AddComponentParameter(6, "Color", Color.Primary);
            header.AddComponentParameter(7, "ChildContent", (RenderFragment)(t =>
            {
                t.AddContent(8, "Total: ");
                t.OpenElement(9, "strong");
                // Shows the total of all rows, including rows that SaveAsync later drops for
                // having no positive amount.
                t.AddContent(10, CurrencyFormatting.ToCurrencyString(ItemsTotal, PurchaseCurrencyDecimalPlaces, false));
                t.CloseElement();
            }));
            header.CloseComponent();
        }));
        b.CloseComponent();

        // Loops over a copy of the rows. Every row uses sequence number 23, so Blazor matches rows
        // between renders by position, not by identity.
        foreach (var row in _items.ToList())
        {
            // On Android each row uses the stacked two-line layout; on other platforms it uses the
            // single-line layout.
            b.AddContent(23, DeviceInfo.Platform == DevicePlatform.Android
                ? CompactItemRow(row)
                : ItemRow(row));
        }

        b.OpenComponent<MudStack>(24);
        b.AddComponentParameter(25, "Row", true);
        b.AddComponentParameter(26, "AlignItems", AlignItems.Center);
        b.AddComponentParameter(27, "Justify", Justify.FlexEnd);
        b.AddComponentParameter(28, "ChildContent", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(0);
            actions.AddComponentParameter(1, "Size", Size.Small);
            actions.AddComponentParameter(2, "Variant", Variant.Outlined);
            actions.AddComponentParameter(3, "StartIcon", Icons.Material.Filled.Add);
            // AddItem appends a blank row. No recalculation is needed because the new row's amount
            // is zero.
            actions.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddItem));
            actions.AddComponentParameter(5, "ChildContent", (RenderFragment)(t => t.AddContent(6, "Agregar ítem")));
            actions.CloseComponent();
        }));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(29);
        b.AddComponentParameter(30, "Label", "Descripción global");
        b.AddComponentParameter(31, "HelperText", "Opcional. Si está vacía se usa el nombre del comercio.");
        b.AddComponentParameter(32, "Value", _description);
        b.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _description = v));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(34);
        b.AddComponentParameter(35, "Label", "Notas");
        b.AddComponentParameter(36, "Lines", 2);
        b.AddComponentParameter(37, "Value", _notes);
        b.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _notes = v));
        b.CloseComponent();

        // Payment is captured only on create. Editing a purchase never touches its payments from
        // this form.
        if (!_isEdit)
            b.AddContent(39, PaymentSection());

        b.OpenComponent<MudDivider>(40);
        b.AddComponentParameter(41, "Class", "my-2");
        b.CloseComponent();

        b.OpenComponent<PurchaseAttachments>(42);
        // Null on create. The files are stored later by SaveAttachmentsAsync, once the new
        // purchase id is known.
        b.AddComponentParameter(43, "PurchaseId", Id);
        b.AddComponentParameter(44, "Deferred", true);
        b.AddComponentParameter(45, "TitleTypo", Typo.subtitle2);
        // Re-renders this form whenever the attachments change.
        b.AddComponentParameter(46, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
        // Keeps _attachments pointing at the live component instance, for saving and for the
        // snapshot signature.
        b.AddComponentReferenceCapture(47, component => _attachments = (PurchaseAttachments)component);
        b.CloseComponent();

        if (!string.IsNullOrEmpty(_error))
        {
            b.OpenComponent<MudAlert>(48);
            b.AddComponentParameter(49, "Severity", Severity.Error);
            b.AddComponentParameter(50, "ChildContent", (RenderFragment)(t => t.AddContent(51, _error)));
            b.CloseComponent();
        }

        b.OpenComponent<FormActions>(52);
        // Save runs the validation and persistence in SaveAsync; Cancel leaves through Flow.Done
        // without saving.
        b.AddComponentParameter(53, "OnSave", EventCallback.Factory.Create(this, SaveAsync));
        b.AddComponentParameter(54, "OnCancel", EventCallback.Factory.Create(this, Cancel));
        b.CloseComponent();
    }

    /// <summary>
    /// Static helper that draws a secondary-colored section heading with the given text.
    /// </summary>
    private static RenderFragment SectionTitle(string text) => b =>
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.subtitle1);
        b.AddComponentParameter(2, "Color", Color.Secondary);
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(4, text)));
        b.CloseComponent();
    };

    /// <summary>
    /// Payee autocomplete in a growing column, then a create button, and an edit button shown only
    /// while a payee is selected.
    /// </summary>
    private RenderFragment PayeeRow() => b =>
    {
        b.OpenComponent<MudItem>(0);
        b.AddComponentParameter(1, "Style", "flex:1");
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudAutocomplete<Payee>>(3);
            item.AddComponentParameter(4, "Value", _selectedPayee);
            item.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Payee>(this, OnPayeeChanged));
            item.AddComponentParameter(6, "Label", "Comercio / Persona");
            item.AddComponentParameter(7, "SearchFunc",
                new Func<string, CancellationToken, Task<IEnumerable<Payee>>>(SearchPayees));
            // The null-conditional covers the moments when the autocomplete has no value.
            item.AddComponentParameter(8, "ToStringFunc", new Func<Payee, string>(p => p?.DisplayName ?? string.Empty));
            item.AddComponentParameter(9, "Clearable", true);
            // Clearing the text also resets the selected value, which reaches OnPayeeChanged as
            // null.
            item.AddComponentParameter(10, "ResetValueOnEmptyText", true);
            item.AddComponentParameter(11, "ItemTemplate", (RenderFragment<Payee>)(p => option =>
            {
                option.OpenElement(12, "div");
                option.AddAttribute(13, "style", "display:flex;align-items:center;gap:4px;");
                // Favorite payees get a small star before their name.
                if (p.IsFavorite)
                {
                    option.OpenComponent<MudIcon>(14);
                    option.AddComponentParameter(15, "Icon", Icons.Material.Filled.Star);
                    option.AddComponentParameter(16, "Size", Size.Small);
                    option.AddComponentParameter(17, "Style", "color:#D97706;font-size:14px;flex-shrink:0;");
                    option.CloseComponent();
                }
                option.OpenElement(18, "span");
                option.AddContent(19, p.DisplayName);
                option.CloseElement();
                option.CloseElement();
            }));
            // The key is _payeeSelectorVersion. When EditPayeeAsync increments it, Blazor discards
            // the autocomplete and builds a new one that shows the edited payee.
            item.SetKey(_payeeSelectorVersion);
            item.CloseComponent();
        }));
        b.CloseComponent();

        b.OpenComponent<MudTooltip>(20);
        b.AddComponentParameter(21, "Text", "Nuevo comercio / persona");
        b.AddComponentParameter(22, "ChildContent", (RenderFragment)(tip =>
        {
            tip.OpenComponent<MudIconButton>(23);
            tip.AddComponentParameter(24, "Icon", Icons.Material.Filled.PersonAdd);
            // QuickCreatePayeeAsync starts the dialog from the last text typed in the search.
            tip.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, QuickCreatePayeeAsync));
            tip.AddComponentParameter(26, "aria-label", "Nuevo comercio o persona");
            tip.CloseComponent();
        }));
        b.CloseComponent();

        if (_selectedPayee is not null)
        {
            b.OpenComponent<MudTooltip>(27);
            b.AddComponentParameter(28, "Text", "Editar comercio / persona");
            b.AddComponentParameter(29, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIconButton>(30);
                tip.AddComponentParameter(31, "Icon", Icons.Material.Filled.Edit);
                tip.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EditPayeeAsync));
                tip.AddComponentParameter(33, "aria-label", "Editar comercio o persona");
                tip.CloseComponent();
            }));
            b.CloseComponent();
        }
    };

    /// <summary>
    /// Desktop row: category, amount and description in 2:1:2 widths, followed by the delete
    /// button.
    /// </summary>
    private RenderFragment ItemRow(PurchaseItemRow row) => b =>
    {
        b.OpenComponent<MudStack>(0);
        b.AddComponentParameter(1, "Row", true);
        b.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        b.AddComponentParameter(3, "Spacing", 1);
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.AddContent(0, FlexItem("flex:2", CategoryField(row)));
            stack.AddContent(1, FlexItem("flex:1", AmountField(row)));
            stack.AddContent(2, FlexItem("flex:2", DescriptionField(row)));
            stack.AddContent(3, RemoveItemButton(row));
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// Android row: category and delete on the first line, amount and description on the second.
    /// </summary>
    private RenderFragment CompactItemRow(PurchaseItemRow row) => b =>
    {
        b.OpenComponent<MudStack>(0);
        b.AddComponentParameter(1, "Spacing", 1);
        b.AddComponentParameter(2, "Class", "mb-2");
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(outer =>
        {
            outer.OpenComponent<MudStack>(4);
            outer.AddComponentParameter(5, "Row", true);
            outer.AddComponentParameter(6, "AlignItems", AlignItems.Center);
            outer.AddComponentParameter(7, "Spacing", 1);
            outer.AddComponentParameter(8, "ChildContent", (RenderFragment)(top =>
            {
                top.AddContent(0, FlexItem("flex:1", CategoryField(row)));
                top.AddContent(1, RemoveItemButton(row));
            }));
            outer.CloseComponent();

            outer.OpenComponent<MudStack>(9);
            outer.AddComponentParameter(10, "Row", true);
            outer.AddComponentParameter(11, "AlignItems", AlignItems.End);
            outer.AddComponentParameter(12, "Spacing", 1);
            outer.AddComponentParameter(13, "ChildContent", (RenderFragment)(bottom =>
            {
                bottom.AddContent(0, FlexItem("flex:1", AmountField(row)));
                bottom.AddContent(1, FlexItem("flex:2", DescriptionField(row)));
            }));
            outer.CloseComponent();
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// Wraps any fragment in a MudItem with the given flex style.
    /// </summary>
    private static RenderFragment FlexItem(string style, RenderFragment content) => b =>
    {
        b.OpenComponent<MudItem>(0);
        b.AddComponentParameter(1, "Style", style);
        b.AddComponentParameter(2, "ChildContent", content);
        b.CloseComponent();
    };

    private RenderFragment CategoryField(PurchaseItemRow row) => b =>
    {
        b.OpenComponent<SearchableSelect<Guid?>>(0);
        b.AddComponentParameter(1, "Value", row.CategoryId);
        // A category change only updates the row, because no total depends on it.
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v =>
        {
            row.CategoryId = v;
            StateHasChanged();
        }));
        b.AddComponentParameter(3, "Label", "Categoria");
        b.AddComponentParameter(4, "Items", CategorySelectItems);
        b.AddComponentParameter(5, "ShowPath", true);
        b.AddComponentParameter(6, "ActionText", "Nueva categoría");
        // The text currently typed in the select is passed to the create dialog, and the new
        // category is assigned to this row.
        b.AddComponentParameter(7, "OnAction",
            EventCallback.Factory.Create<string>(this, search => QuickCreateCategoryAsync(row, search)));
        b.AddComponentParameter(8, "Clearable", true);
        b.CloseComponent();
    };

    private RenderFragment AmountField(PurchaseItemRow row) => b =>
    {
        b.OpenComponent<MudNumericField<decimal>>(0);
        b.AddComponentParameter(1, "Value", row.Amount);
        // Updates the row and then recalculates the account amount; that method also triggers the
        // re-render.
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<decimal>(this, async v =>
        {
            row.Amount = v;
            await RecalculateAccountPaymentAmountAsync();
        }));
        b.AddComponentParameter(3, "Label", "Monto");
        b.AddComponentParameter(4, "Format", PurchaseAmountFormat);
        // Min 0 blocks negative amounts. Zero is allowed, but SaveAsync drops zero rows.
        b.AddComponentParameter(5, "Min", 0m);
        b.CloseComponent();
    };

    private RenderFragment DescriptionField(PurchaseItemRow row) => b =>
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Value", row.Description);
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
        {
            row.Description = v;
            StateHasChanged();
        }));
        b.AddComponentParameter(3, "Label", "Descripción (opcional)");
        b.CloseComponent();
    };

    private RenderFragment RemoveItemButton(PurchaseItemRow row) => b =>
    {
        b.OpenComponent<MudIconButton>(0);
        b.AddComponentParameter(1, "Icon", Icons.Material.Filled.Delete);
        b.AddComponentParameter(2, "Size", Size.Small);
        b.AddComponentParameter(3, "Color", Color.Error);
        // RemoveItem keeps at least one row and recalculates the account amount.
        b.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveItem(row)));
        b.CloseComponent();
    };

    /// <summary>
    /// Method buttons, then fields for the chosen method. Each branch uses its own sequence numbers
    /// so Blazor diffs them cleanly.
    /// </summary>
    private RenderFragment PaymentSection() => b =>
    {
        b.OpenComponent<MudDivider>(0);
        b.AddComponentParameter(1, "Class", "my-2");
        b.CloseComponent();

        b.AddContent(2, SectionTitle("CÓMO PAGASTE"));

        b.OpenComponent<MudButtonGroup>(3);
        b.AddComponentParameter(4, "OverrideStyles", false);
        b.AddComponentParameter(5, "ChildContent", (RenderFragment)(group =>
        {
            group.AddContent(0, PaymentButton(PaymentMethod.CashDebit, Color.Primary, "Efectivo / Débito"));
            group.AddContent(1, PaymentButton(PaymentMethod.CreditCard, Color.Warning, "Tarjeta de crédito"));
            group.AddContent(2, PaymentButton(PaymentMethod.NotPaidYet, Color.Info, "Aún no pagué"));
        }));
        b.CloseComponent();

        if (_paymentMethod == PaymentMethod.CashDebit)
        {
            // Cash/debit lists exclude credit cards and accounts marked TransfersOnlyWithParent,
            // the same filter SetPayment uses for its preselection.
            b.AddContent(6, AccountSelect("Cuenta *",
                a => a.Type != AccountType.CreditCard && !a.TransfersOnlyWithParent));

            // Single-currency accounts hide the select, because OnPaymentAccountChanged has
            // already fixed the payment currency.
            if (_paymentAccountCurrencies.Count > 1)
                b.AddContent(7, PaymentCurrencySelect("Moneda de pago *"));

            if (NeedsExchangeRate)
                b.AddContent(8, ExchangeRateFields());
        }

        if (_paymentMethod == PaymentMethod.CreditCard)
        {
            b.AddContent(9, AccountSelect("Tarjeta de crédito *", a => a.Type == AccountType.CreditCard));

            if (_paymentAccountCurrencies.Count > 1)
                b.AddContent(10, PaymentCurrencySelect("Moneda de la tarjeta *"));

            // For cards, conversion fields appear only for one payment. Several installments with
            // differing currencies show the warning further down instead.
            if (NeedsExchangeRate && _installmentCount == 1)
                b.AddContent(11, ExchangeRateFields());

            b.OpenComponent<MudStack>(12);
            b.AddComponentParameter(13, "Row", true);
            b.AddComponentParameter(14, "Spacing", 1);
            b.AddComponentParameter(15, "Style", "flex-wrap:wrap;");
            b.AddComponentParameter(16, "ChildContent", (RenderFragment)(stack =>
            {
                // Each button captures its own n, so a click sets that count.
                foreach (var n in QuickInstallmentCounts)
                {
                    stack.OpenComponent<MudButton>(0);
                    stack.AddComponentParameter(1, "Size", Size.Small);
                    stack.AddComponentParameter(2, "Variant", _installmentCount == n ? Variant.Filled : Variant.Outlined);
                    stack.AddComponentParameter(3, "Color", _installmentCount == n ? Color.Warning : Color.Default);
                    stack.AddComponentParameter(4, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => SetInstallmentCount(n)));
                    stack.AddComponentParameter(5, "ChildContent",
                        (RenderFragment)(t => t.AddContent(6, n == 1 ? "1 pago" : $"{n} cuotas")));
                    stack.CloseComponent();
                }
            }));
            b.CloseComponent();

            b.OpenComponent<MudNumericField<int>>(17);
            b.AddComponentParameter(18, "Label", "O ingresá otra cantidad");
            b.AddComponentParameter(19, "Min", 1);
            b.AddComponentParameter(20, "Max", 48);
            b.AddComponentParameter(21, "Immediate", true);
            b.AddComponentParameter(22, "HelperText", "Para cantidades distintas a 1, 3, 6 o 12");
            b.AddComponentParameter(23, "Value", _installmentCount);
            // With Immediate set, the count updates as it is typed. The callback is bound to this
            // component, so the form re-renders.
            b.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<int>(this, v => _installmentCount = v));
            b.CloseComponent();

            // The warning and the first-date picker never appear together: differing currencies
            // block installments, and otherwise the first installment date is asked for.
            if (_installmentCount > 1 && NeedsExchangeRate)
            {
                b.OpenComponent<MudAlert>(25);
                b.AddComponentParameter(26, "Severity", Severity.Warning);
                b.AddComponentParameter(27, "Dense", true);
                b.AddComponentParameter(28, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddContent(29,
                        "No se admite pagar en cuotas cuando la moneda de la tarjeta difiere de la moneda de la compra. " +
                        "Elegí \"1 pago\" o una tarjeta en ");
                    t.AddContent(30, PurchaseCurrencySymbol);
                    t.AddContent(31, ".");
                }));
                b.CloseComponent();
            }

            if (_installmentCount > 1 && !NeedsExchangeRate)
            {
                b.OpenComponent<MudDatePicker>(32);
                b.AddComponentParameter(33, "Date", _firstInstallmentDate);
                b.AddComponentParameter(34, "DateChanged",
                    EventCallback.Factory.Create<DateTime?>(this, OnFirstInstallmentDateChanged));
                b.AddComponentParameter(35, "Label", "Fecha primera cuota");
                b.AddComponentParameter(36, "Required", true);
                b.CloseComponent();

                if (ItemsTotal > 0)
                {
                    // Preview amount rounded toward zero. Example: 100.00 in 3 installments at 2
                    // decimals shows 33.33 each; the leftover cent is not shown here.
                    var installmentAmount = Math.Round(ItemsTotal / _installmentCount, PurchaseCurrencyDecimalPlaces, MidpointRounding.ToZero);
                    b.OpenComponent<MudAlert>(37);
                    b.AddComponentParameter(38, "Severity", Severity.Info);
                    b.AddComponentParameter(39, "Dense", true);
                    b.AddComponentParameter(40, "NoIcon", true);
                    b.AddComponentParameter(41, "ChildContent", (RenderFragment)(t =>
                    {
                        t.AddContent(42, _installmentCount);
                        t.AddContent(43, " cuotas de ");
                        t.OpenElement(44, "strong");
                        t.AddContent(45, CurrencyFormatting.ToCurrencyString(installmentAmount, PurchaseCurrencyDecimalPlaces, false));
                        t.CloseElement();
                        t.AddContent(46, " (primera: ");
                        t.AddContent(47, _firstInstallmentDate?.ToString("dd/MM/yyyy") ?? "—");
                        t.AddContent(48, ", última: ");
                        // The last date is the first date plus count-1 months. Example: first
                        // 15/01/… with 3 installments gives last 15/03/….
                        t.AddContent(49,
                            _firstInstallmentDate?.AddMonths(_installmentCount - 1).ToString("dd/MM/yyyy") ?? "—");
                        t.AddContent(50, ")");
                    }));
                    b.CloseComponent();
                }
            }
        }

        if (_paymentMethod == PaymentMethod.NotPaidYet)
        {
            b.OpenComponent<MudAlert>(51);
            b.AddComponentParameter(52, "Severity", Severity.Info);
            b.AddComponentParameter(53, "Dense", true);
            b.AddComponentParameter(54, "ChildContent", (RenderFragment)(t => t.AddContent(55,
                "La compra se guardará sin registrar el pago. Podés pagarla después desde el detalle de la compra.")));
            b.CloseComponent();
        }
    };

    /// <summary>
    /// The active method is drawn filled and the others outlined. A click goes through SetPayment,
    /// which also preselects an account.
    /// </summary>
    private RenderFragment PaymentButton(PaymentMethod method, Color color, string text) => b =>
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "Variant", _paymentMethod == method ? Variant.Filled : Variant.Outlined);
        b.AddComponentParameter(2, "Color", color);
        b.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPayment(method)));
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(t => t.AddContent(5, text)));
        b.CloseComponent();
    };

    /// <summary>
    /// Options are rebuilt from the filtered active accounts on every render. A change goes through
    /// OnPaymentAccountChanged.
    /// </summary>
    private RenderFragment AccountSelect(string label, Func<Account, bool> filter) => b =>
    {
        b.OpenComponent<SearchableSelect<Guid?>>(0);
        b.AddComponentParameter(1, "Value", _paymentAccountId);
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnPaymentAccountChanged));
        b.AddComponentParameter(3, "Label", label);
        b.AddComponentParameter(4, "Items", AccountSelectItems(filter));
        b.AddComponentParameter(5, "Clearable", false);
        b.CloseComponent();
    };

    private RenderFragment PaymentCurrencySelect(string label) => b =>
    {
        b.OpenComponent<SearchableSelect<Guid?>>(0);
        b.AddComponentParameter(1, "Value", _paymentCurrencyId);
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnPaymentCurrencyChanged));
        b.AddComponentParameter(3, "Label", label);
        b.AddComponentParameter(4, "Items", CurrencySelectItemsFor(_paymentAccountCurrencies));
        b.AddComponentParameter(5, "Clearable", false);
        b.CloseComponent();
    };

    /// <summary>
    /// Shows the purchase total in the purchase currency and an editable amount in the account
    /// currency.
    /// </summary>
    private RenderFragment ExchangeRateFields() => b =>
    {
        b.OpenComponent<MudAlert>(0);
        b.AddComponentParameter(1, "Severity", Severity.Info);
        b.AddComponentParameter(2, "Dense", true);
        b.AddComponentParameter(3, "NoIcon", true);
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(5, "Compra: ");
            t.AddContent(6, PurchaseCurrencySymbol);
            t.AddContent(7, " ");
            t.AddContent(8, CurrencyFormatting.ToCurrencyString(ItemsTotal, PurchaseCurrencyDecimalPlaces, false));
        }));
        b.CloseComponent();

        b.OpenComponent<MudNumericField<decimal>>(9);
        b.AddComponentParameter(10, "Label", "Monto que sale de la cuenta (" + AccountCurrencySymbol + ")");
        b.AddComponentParameter(11, "Format", PaymentAmountFormat);
        b.AddComponentParameter(12, "Min", CurrencyFormatting.MinAmount(PaymentCurrencyDecimalPlaces));
        b.AddComponentParameter(13, "HelperText", "Convertido segun el tipo de cambio cargado. Podés ajustarlo.");
        b.AddComponentParameter(14, "Value", _accountPaymentAmount);
        // A manual value lasts only until the next recalculation. Changing items, the purchase
        // currency, the account or the payment currency recomputes it from the rate.
        b.AddComponentParameter(15, "ValueChanged",
            EventCallback.Factory.Create<decimal>(this, v => _accountPaymentAmount = v));
        b.CloseComponent();
    };

    /// <summary>
    /// Loads lookups, then fills fields from the stored purchase (edit) or from defaults and query
    /// presets (create). It then guarantees one row, ends loading, and passes Snapshot to
    /// Flow.TrackChanges only after every field has been set.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _isEdit = Id.HasValue;

        // Only active accounts are offered for payment or looked up for the account preset.
        _accounts = (await UnitOfWork.Accounts.FindAsync(a => a.IsActive)).ToList();
        _categories = (await UnitOfWork.Categories.GetAllAsync()).ToList();
        // Favorites first, then by name.
        _payees = (await UnitOfWork.Payees.GetAllAsync())
            .OrderByDescending(p => p.IsFavorite)
            .ThenBy(p => p.DisplayName)
            .ToList();
        _institutionsById = (await UnitOfWork.Institutions.GetAllAsync()).ToDictionary(i => i.Id);
        // Only active currencies, ordered by code. Every currency select and symbol or decimal
        // lookup reads this list.
        _currencies = (await UnitOfWork.Currencies.GetAllAsync())
            .Where(c => c.IsActive)
            .OrderBy(c => c.Code)
            .ToList();

        if (_isEdit)
        {
            var purchase = await PurchaseService.GetByIdAsync(Id!.Value);
            // Guard: a direct URL could point to another user's purchase.
            var editUserId = await AuthService.EnsureUserIdAsync();
            // A purchase owned by another user, or an unresolved user id, sends the page back to
            // the list. A purchase that is not found carries on and shows an empty form with one
            // blank row.
            if (purchase is not null && (!editUserId.HasValue || purchase.CreatedByUserId != editUserId.Value))
            {
                Flow.ReplaceWith("/purchases");
                return;
            }

            if (purchase is not null)
            {
                _date = purchase.Date;
                // Looked up in the loaded payees. An id not found there leaves no payee selected.
                _selectedPayee = _payees.FirstOrDefault(p => p.Id == purchase.PayeeId);
                _description = purchase.Description;
                _notes = purchase.Notes;
                // In edit mode the payment section is hidden, so OnPaymentAccountChanged never
                // runs and this currency is never replaced by mirroring.
                _currencyId = purchase.CurrencyId;
                _items = purchase.Items.Select(i => new PurchaseItemRow
                {
                    Id = i.Id,
                    Description = i.Description,
                    Amount = i.Amount,
                    CategoryId = i.CategoryId
                }).ToList();
            }
        }
        else
        {
            // Uses the default active currency, else the first by code, else null when there are
            // no active currencies.
            _currencyId = _currencies.FirstOrDefault(c => c.IsDefault)?.Id
                          ?? _currencies.FirstOrDefault()?.Id;
            // Presets from the query string: date + payment account.
            if (DateTime.TryParseExact(PreselectedDate, "yyyy-MM-dd", null,
                    DateTimeStyles.None, out var presetDate))
            {
                // The preset date also becomes the first installment date, so a plan would start
                // on that day.
                _date = presetDate;
                _firstInstallmentDate = presetDate;
            }

            if (PreselectedAccountId is { } accountId &&
                _accounts.FirstOrDefault(a => a.Id == accountId) is { } account)
            {
                // The payment method follows the account type. The account change then loads its
                // currencies and may mirror the purchase currency.
                _paymentMethod = account.Type == AccountType.CreditCard
                    ? PaymentMethod.CreditCard
                    : PaymentMethod.CashDebit;
                await OnPaymentAccountChanged(account.Id);
            }
        }

        // Both a new purchase and a stored one without items start with one blank row.
        if (_items.Count == 0) _items.Add(new PurchaseItemRow());

        _loading = false;
        _changes = Flow.TrackChanges(Snapshot);
    }

    /// <summary>
    /// Builds the string Flow compares to detect unsaved changes. Rows with no description, zero
    /// amount and no category are left out, so adding or keeping a blank row does not count as a
    /// change.
    /// </summary>
    private string Snapshot() => FormSnapshot.Of(
        _date, _selectedPayee?.Id, _description, _notes, _currencyId,
        string.Join(";", _items
            .Where(i => !string.IsNullOrWhiteSpace(i.Description) || i.Amount != 0 || i.CategoryId.HasValue)
            .Select(i => FormSnapshot.Of(i.Description, i.Amount, i.CategoryId))),
        _paymentMethod, _paymentAccountId, _paymentCurrencyId, _installmentCount, _firstInstallmentDate,
        _accountPaymentAmount, _attachments?.Signature);

    /// <summary>
    /// Appends a blank row; the total is unchanged.
    /// </summary>
    private void AddItem() => _items.Add(new PurchaseItemRow());
    private void RemoveItem(PurchaseItemRow row)
    {
        _items.Remove(row);
        if (_items.Count == 0) _items.Add(new PurchaseItemRow());
        // The recalculation is not awaited. It calls StateHasChanged itself when it finishes.
        _ = RecalculateAccountPaymentAmountAsync();
    }

    /// <summary>
    /// Keeps the first installment date equal to the purchase date while it has not been set by
    /// hand.
    /// </summary>
    private void OnPurchaseDateChanged(DateTime? newDate)
    {
        _date = newDate;
        if (!_firstInstallmentDateOverridden)
            _firstInstallmentDate = newDate;
    }

    /// <summary>
    /// From now on, purchase date changes leave the first installment date alone.
    /// </summary>
    private void OnFirstInstallmentDateChanged(DateTime? newDate)
    {
        _firstInstallmentDate = newDate;
        _firstInstallmentDateOverridden = true;
    }

    /// <summary>
    /// Switching the payment method resets the first-installment date to the purchase date and
    /// clears the manual override. It also preselects the first account of the matching kind.
    /// Cash/debit picks an account that is not a credit card, with the transfers-only filter the
    /// select applies.
    /// </summary>
    private void SetPayment(PaymentMethod m)
    {
        _paymentMethod = m;
        _firstInstallmentDateOverridden = false;
        _firstInstallmentDate = _date;

        // Credit card picks the first card; cash/debit picks the first non-card account that is
        // not transfers-only; not paid gives null.
        var firstAccount = m switch
        {
            PaymentMethod.CreditCard => _accounts.FirstOrDefault(a => a.Type == AccountType.CreditCard)?.Id,
            PaymentMethod.CashDebit => _accounts.FirstOrDefault(a => a.Type != AccountType.CreditCard && !a.TransfersOnlyWithParent)?.Id,
            _ => null
        };
        // Not awaited. For NotPaidYet it passes null, which clears the account, its currencies and
        // the payment currency.
        _ = OnPaymentAccountChanged(firstAccount);
    }


    /// <summary>
    /// Any pick, including one equal to the current value, ends the mirroring from the payment
    /// account.
    /// </summary>
    private void OnCurrencyChanged(Guid? currencyId)
    {
        _currencyId = currencyId;
        _currencyOverridden = true;
        _ = RecalculateAccountPaymentAmountAsync();
    }

    /// <summary>
    /// Loads the currencies the chosen account can operate in and picks the payment currency. The
    /// purchase currency is used if the account supports it, otherwise the account's primary
    /// currency, otherwise its first currency. Until the purchase currency is picked by hand, both
    /// follow the account's primary currency. A null account clears the list, which leaves the
    /// payment currency null.
    /// </summary>
    private async Task OnPaymentAccountChanged(Guid? accountId)
    {
        _paymentAccountId = accountId;

        // With no account the list is empty, so both the default and the payment currency come out
        // null.
        _paymentAccountCurrencies = accountId.HasValue
            ? (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == accountId.Value)).ToList()
            : new List<AccountCurrency>();

        // Primary account currency, else the first one. Example: an account with ARS (primary) and
        // USD gives ARS.
        var defaultCurrency = _paymentAccountCurrencies.FirstOrDefault(ac => ac.IsPrimary)
                              ?? _paymentAccountCurrencies.FirstOrDefault();

        // The payment currency is chosen against the purchase currency as it was before the
        // mirroring step below, which moves both together.
        _paymentCurrencyId = _currencyId.HasValue &&
                             _paymentAccountCurrencies.Any(ac => ac.CurrencyId == _currencyId.Value)
            ? _currencyId
            : defaultCurrency?.CurrencyId;

        // Mirror the purchase currency to the account only until the user picks it manually
        if (!_currencyOverridden && defaultCurrency is not null)
            _currencyId = _paymentCurrencyId = defaultCurrency.CurrencyId;

        // Example: purchase in USD, account with ARS primary and USD. If the currency was never
        // picked, both currencies become ARS; if USD was picked by hand, the payment currency is
        // USD and no conversion is needed.
        await RecalculateAccountPaymentAmountAsync();
    }

    /// <summary>
    /// A different payment currency may switch the conversion on or off, so the account amount is
    /// recomputed.
    /// </summary>
    private async Task OnPaymentCurrencyChanged(Guid? currencyId)
    {
        _paymentCurrencyId = currencyId;
        await RecalculateAccountPaymentAmountAsync();
    }

    /// <summary>
    /// With no conversion, the account amount equals the items total. Otherwise it asks for the
    /// rate for the purchase and payment currency pair, multiplies and rounds to the payment
    /// currency's decimals. When no rate is found, the unconverted total is used.
    /// </summary>
    private async Task RecalculateAccountPaymentAmountAsync()
    {
        if (!NeedsExchangeRate)
        {
            _accountPaymentAmount = ItemsTotal;
            StateHasChanged();
            return;
        }

        var rate = await ExchangeRateService.GetRateAsync(_currencyId!.Value, _paymentCurrencyId!.Value);
        // Example: total 10.00 with a rate of 1000.5 and 2 payment decimals gives 10005.00.
        // Math.Round here rounds midpoints to even.
        _accountPaymentAmount = rate.HasValue
            ? Math.Round(ItemsTotal * rate.Value, PaymentCurrencyDecimalPlaces)
            : ItemsTotal;

        StateHasChanged();
    }


    /// <summary>
    /// Called from the shortcut buttons; the typed field sets _installmentCount directly.
    /// </summary>
    private void SetInstallmentCount(int n)
    {
        _installmentCount = n;
        StateHasChanged();
    }

    /// <summary>
    /// Opens the edit dialog for the selected payee and does nothing if it is cancelled.
    /// </summary>
    private async Task EditPayeeAsync()
    {
        if (_selectedPayee is null) return;
        var updated = await QuickCreate.EditPayeeAsync(DialogService, _selectedPayee);
        if (updated is null) return;

        // Replace in the loaded list (and keep the favorites-first order).
        _payees = _payees
            .Select(p => p.Id == updated.Id ? updated : p)
            .OrderByDescending(p => p.IsFavorite)
            .ThenBy(p => p.DisplayName)
            .ToList();
        _selectedPayee = updated;
        // Changing the key makes the autocomplete rebuild with the edited display name.
        _payeeSelectorVersion++;
    }

    /// <summary>
    /// Creates a payee from a dialog, adds it to the list if it is not already there, and selects
    /// it as if it had been chosen.
    /// </summary>
    private async Task QuickCreatePayeeAsync()
    {
        // If a payee is already selected, start with an empty name instead of the search text.
        var payee = await QuickCreate.PayeeAsync(
            DialogService,
            search: _selectedPayee is null ? _payeeSearch : null,
            defaultType: PayeeType.Business);
        if (payee is null) return;

        // Add it to the loaded list (keeping the favorites-first order).
        if (_payees.All(p => p.Id != payee.Id))
        {
            _payees.Add(payee);
            _payees = _payees
                .OrderByDescending(p => p.IsFavorite)
                .ThenBy(p => p.DisplayName)
                .ToList();
        }

        // Selecting it also runs the category suggestion for the first row.
        await OnPayeeChanged(payee);
    }

    /// <summary>
    /// Nothing changes if the dialog is cancelled. Otherwise categories are reloaded so the new one
    /// appears in the options, and it is assigned to the row that asked.
    /// </summary>
    private async Task QuickCreateCategoryAsync(PurchaseItemRow row, string search)
    {
        var categoryId = await QuickCreate.CategoryAsync(DialogService, _categories, search);
        if (categoryId is null) return;

        _categories = (await UnitOfWork.Categories.GetAllAsync()).ToList();
        row.CategoryId = categoryId;
    }

    /// <summary>
    /// Selects the payee and, when the first row has no category, fills in a suggested one. It
    /// passes the current purchase id, which is null on create.
    /// </summary>
    private async Task OnPayeeChanged(Payee? payee)
    {
        _selectedPayee = payee;
        if (payee is null) return;

        var firstRow = _items.FirstOrDefault();
        if (firstRow is null || firstRow.CategoryId.HasValue) return;

        var suggested = await PurchaseService.GetSuggestedCategoryForPayeeAsync(payee.Id, Id);
        // The suggestion is used only if it is an active, non-deleted loaded category. The second
        // null check covers a category chosen while the suggestion was loading.
        if (suggested.HasValue &&
            _categories.Any(c => c.Id == suggested.Value && c.IsActive && !c.IsDeleted) &&
            firstRow.CategoryId is null)
        {
            firstRow.CategoryId = suggested;
        }
    }


    /// <summary>
    /// Inactive payees are hidden, except the one already selected, so a purchase with an inactive
    /// payee still shows it.
    /// </summary>
    private IEnumerable<Payee> SelectablePayees =>
        _payees.Where(p => p.IsActive || (p.Id == _selectedPayee?.Id));

    /// <summary>
    /// Stores the typed text for QuickCreatePayeeAsync. Empty text returns every selectable payee;
    /// otherwise it does a case-insensitive substring match on the display name.
    /// </summary>
    private Task<IEnumerable<Payee>> SearchPayees(string search, CancellationToken _)
    {
        _payeeSearch = search ?? string.Empty;
        return Task.FromResult(string.IsNullOrWhiteSpace(search)
            ? SelectablePayees
            : SelectablePayees.Where(p => p.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Option list: "no category" first, then the headers Egresos, Ingresos and Sistema, each
    /// followed by its root categories and their subtrees sorted by name. Groups with no roots get
    /// no header.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> CategorySelectItems
    {
        get
        {
            var items = new List<SelectOption<Guid?>>
            {
                new(null, "— Sin categoria —")
            };
            // Expense roots are active, non-deleted, top-level, non-system categories outside the
            // income group.
            var roots = _categories
                .Where(c => !c.IsDeleted && c.IsActive && !c.ParentCategoryId.HasValue
                    && !c.IsSystem && c.Group != CategoryGroup.Income)
                .OrderBy(c => c.Name).ToList();
            var incomeRoots = _categories
                .Where(c => !c.IsDeleted && c.IsActive && !c.ParentCategoryId.HasValue
                    && !c.IsSystem && c.Group == CategoryGroup.Income)
                .OrderBy(c => c.Name).ToList();
            // System roots are taken from any group, so they never appear under Egresos or
            // Ingresos.
            var systemRoots = _categories
                .Where(c => !c.IsDeleted && c.IsActive && !c.ParentCategoryId.HasValue && c.IsSystem)
                .OrderBy(c => c.Name).ToList();

            if (roots.Count > 0)
            {
                items.Add(new(null, "Egresos", 0, false, true));
                foreach (var root in roots)
                    AppendCategorySubtree(root, 0, items);
            }

            if (incomeRoots.Count > 0)
            {
                items.Add(new(null, "Ingresos", 0, false, true));
                foreach (var root in incomeRoots)
                    AppendCategorySubtree(root, 0, items);
            }

            if (systemRoots.Count > 0)
            {
                items.Add(new(null, "Sistema", 0, false, true));
                foreach (var root in systemRoots)
                    AppendCategorySubtree(root, 0, items);
            }

            return items;
        }
    }

    /// <summary>
    /// Depth-first: adds the category at its depth, then its active, non-deleted children by name
    /// at depth+1. Children are not filtered by group or system flag, so they follow their root.
    /// </summary>
    private void AppendCategorySubtree(Category cat, int depth, List<SelectOption<Guid?>> items)
    {
        var hasChildren = _categories.Any(c =>
            !c.IsDeleted && c.IsActive && c.ParentCategoryId == cat.Id);
        items.Add(new(cat.Id, cat.Name, depth, hasChildren, false, null, false, null, cat.Color));
        foreach (var child in _categories
            .Where(c => !c.IsDeleted && c.IsActive && c.ParentCategoryId == cat.Id)
            .OrderBy(c => c.Name))
        {
            AppendCategorySubtree(child, depth + 1, items);
        }
    }

    /// <summary>
    /// Groups the filtered accounts by institution, ordered by institution name; an unknown
    /// institution sorts as an empty name, which comes first. Header rows are added only when there
    /// is more than one group.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> AccountSelectItems(Func<Account, bool>? filter = null)
    {
        var pool = _accounts.Where(a => filter == null || filter(a)).ToList();
        var items = new List<SelectOption<Guid?>>();
        var grouped = pool
            .GroupBy(a => a.InstitutionId)
            .OrderBy(g => _institutionsById.TryGetValue(g.Key, out var inst) ? inst.Name : string.Empty)
            .ToList();
        var multiInstitution = grouped.Count > 1;

        foreach (var group in grouped)
        {
            _institutionsById.TryGetValue(group.Key, out var inst);
            var instName = inst?.Name ?? "Sin institucion";
            // An unknown institution gets a fixed grey color and the default icon, and its
            // foreground color is computed from that grey.
            var instColor = inst?.Color ?? "#607D8B";
            var instIcon = inst is not null
                ? InstitutionHelper.ResolveIcon(inst)
                : InstitutionHelper.DefaultIconPath;
            var instFg = InstitutionHelper.GetIconForeColor(instColor);

            if (multiInstitution)
                items.Add(new(null, instName, 0, false, true, null, true, instIcon, instColor, instFg));

            // Only accounts with no parent start a subtree. An account whose parent was filtered
            // out of the pool therefore never appears.
            foreach (var acc in group.Where(a => a.ParentAccountId is null).OrderBy(a => a.Name))
                AppendAccountSubtree(acc, 0, items, pool, instName, instIcon, instColor, instFg);
        }

        return items;
    }

    /// <summary>
    /// Children are looked up in the whole filtered pool and inherit the root's institution name,
    /// icon and colors.
    /// </summary>
    private void AppendAccountSubtree(Account acc, int depth, List<SelectOption<Guid?>> items, List<Account> pool, string instName, string instIcon, string instBg, string instFg)
    {
        var hasChildren = pool.Any(a => a.ParentAccountId == acc.Id);
        items.Add(new(acc.Id, acc.Name, depth, hasChildren, false, instName, false, instIcon, instBg, instFg));
        foreach (var child in pool
            .Where(a => a.ParentAccountId == acc.Id)
            .OrderBy(a => a.Name))
        {
            AppendAccountSubtree(child, depth + 1, items, pool, instName, instIcon, instBg, instFg);
        }
    }


    /// <summary>
    /// Checks run in order; the first failure sets _error and returns, and the next render shows it
    /// in an alert. Persistence exceptions are also shown as _error.
    /// </summary>
    private async Task SaveAsync()
    {
        _error = string.Empty;

        if (!_date.HasValue)
        {
            _error = "La fecha es obligatoria.";
            return;
        }

        // Rows with a zero amount are dropped without a message. Only when no positive row remains
        // does the save stop.
        var validItems = _items.Where(i => i.Amount > 0).ToList();
        if (validItems.Count == 0)
        {
            _error = "Agregá al menos un ítem con monto mayor a cero.";
            return;
        }

        // Currency is required only on create. An edited purchase keeps whatever _currencyId it
        // loaded.
        if (!_isEdit && !_currencyId.HasValue)
        {
            _error = "Seleccioná la moneda de la compra.";
            return;
        }

        // El pago solo se valida y registra al crear.
        if (!_isEdit)
        {
            // Both the account and payment currency checks apply only when a payment is being
            // recorded.
            if (_paymentMethod != PaymentMethod.NotPaidYet && !_paymentAccountId.HasValue)
            {
                _error = "Seleccioná una cuenta para registrar el pago.";
                return;
            }

            if (_paymentMethod != PaymentMethod.NotPaidYet && !_paymentCurrencyId.HasValue)
            {
                _error = "Seleccioná la moneda de pago.";
                return;
            }

            if (_paymentMethod == PaymentMethod.CreditCard)
            {
                if (_installmentCount < 1)
                {
                    _error = "Mínimo 1 pago.";
                    return;
                }

                // Same rule as the warning shown in the card section, enforced again at save time.
                if (_installmentCount > 1 && NeedsExchangeRate)
                {
                    _error =
                        "No se admite pagar en cuotas cuando la moneda de la tarjeta difiere de la moneda de la compra.";
                    return;
                }

                if (_installmentCount > 1 && !_firstInstallmentDate.HasValue)
                {
                    _error = "La fecha de la primera cuota es obligatoria.";
                    return;
                }
            }

            // Con monedas distintas, el monto que sale de la cuenta debe ser mayor a cero.
            if (NeedsExchangeRate && _accountPaymentAmount <= 0)
            {
                _error = "El monto que sale de la cuenta debe ser mayor a cero.";
                return;
            }
        }

        try
        {
            // The user id is resolved again here so the new purchase and transaction are stamped
            // with the current user.
            var currentUserId = await AuthService.EnsureUserIdAsync();
            if (currentUserId is null)
            {
                _error = "No se pudo verificar tu sesión. Volvé a intentar en un momento.";
                return;
            }

            // Uses positive rows only. Example: rows 50, 0 and 25 give a total of 75, and two
            // items are saved.
            var total = validItems.Sum(i => i.Amount);
            var purchase = new Purchase
            {
                Description = _description?.Trim() ?? string.Empty,
                Date = _date.Value,
                TotalAmount = total,
                CurrencyId = _currencyId,
                PayeeId = _selectedPayee?.Id,
                Notes = _notes,
                CreatedByUserId = currentUserId.Value
            };

            // Computed once and shared by the installment plan or the transaction.
            var purchaseDesc = purchase.DisplayDescription(_selectedPayee?.DisplayName);

            // Existing rows keep their Id; new rows get a fresh Guid.
            var items = validItems.Select(r => new PurchaseItem
            {
                Id = r.Id ?? Guid.NewGuid(),
                Description = r.Description?.Trim() ?? string.Empty,
                Amount = r.Amount,
                CategoryId = r.CategoryId
            }).ToList();

            Guid savedPurchaseId;
            if (_isEdit)
            {
                // An edit replaces the purchase and its items, then reports the payment date
                // outcome as a snackbar. No payment is created.
                purchase.Id = Id!.Value;
                NotifyPaymentDateSync(await PurchaseService.UpdateAsync(purchase, items));
                savedPurchaseId = purchase.Id;
            }
            else
            {
                purchase.Items = items;
                // The purchase is stored before any payment record, because those reference
                // savedPurchaseId.
                var saved = await PurchaseService.CreateAsync(purchase);
                savedPurchaseId = saved.Id;

                // Pago opcional
                if (_paymentMethod == PaymentMethod.CreditCard && _installmentCount > 1)
                {
                    // Reloads the card account for InstallmentService.
                    var account = await UnitOfWork.Accounts.GetByIdAsync(_paymentAccountId!.Value);
                    // At this point the purchase has already been created; the error is shown and
                    // the form stays open.
                    if (account is null)
                    {
                        _error = "Tarjeta no encontrada.";
                        return;
                    }

                    // The first row's category is the plan's main category. Per-row splits are
                    // sent only when there are two or more rows.
                    var purchaseCategoryId = validItems.FirstOrDefault()?.CategoryId;
                    List<(Guid? CategoryId, decimal Amount)>? splits = validItems.Count > 1
                        ? validItems.Select(i => (i.CategoryId, i.Amount)).ToList()
                        : null;

                    // Takes the currency entity from the active list; it was checked non-null
                    // earlier.
                    var currency = _currencies.First(c => c.Id == _currencyId!.Value);

                    await InstallmentService.CreateAsync(
                        account,
                        description: purchaseDesc,
                        totalAmount: total,
                        currency: currency,
                        numberOfInstallments: _installmentCount,
                        firstInstallmentDate: _firstInstallmentDate!.Value,
                        categoryId: purchaseCategoryId,
                        payeeId: _selectedPayee?.Id,
                        notes: _notes,
                        categorySplits: splits,
                        purchaseId: savedPurchaseId,
                        purchaseDate: _date!.Value);
                }
                else if (_paymentMethod == PaymentMethod.CashDebit
                         || _paymentMethod == PaymentMethod.CreditCard)
                {
                    // Single payment: one debit line on the account. Example: 10.00 USD converted
                    // to 10005.00 ARS gives Amount 10005.00 and SettledAmount 10.00; with the same
                    // currency it gives Amount 10.00 and SettledAmount null.
                    var accountAmount = NeedsExchangeRate ? _accountPaymentAmount : total;
                    await TransactionService.CreateAsync(new Transaction
                    {
                        Date = _date!.Value,
                        Description = purchaseDesc,
                        PayeeId = _selectedPayee?.Id,
                        PurchaseId = savedPurchaseId,
                        Notes = _notes,
                        CreatedByUserId = currentUserId.Value,
                        Lines =
                        [
                            new TransactionLine
                            {
                                AccountId = _paymentAccountId!.Value,
                                CurrencyId = _paymentCurrencyId!.Value,
                                Amount = accountAmount,
                                EntryType = EntryType.Debit,
                                CategoryId = null,
                                SettledAmount = NeedsExchangeRate ? total : null
                            }
                        ]
                    });
                }
            }

            // Runs after the purchase and payment are stored. Its own failures are reported
            // without aborting the save.
            await SaveAttachmentsAsync(savedPurchaseId);

            // Change tracking stops before navigating away after a successful save.
            _changes?.Dispose();
            // An edit returns through Flow.Done; a create replaces the form with the new
            // purchase's detail page.
            if (_isEdit)
                Flow.Done();
            else
                Flow.ReplaceWith($"/purchases/{savedPurchaseId}");
        }
        catch (Exception ex)
        {
            // Any failure in the save steps shows the exception message and keeps the form open.
            _error = ex.Message;
        }
    }

    // The purchase is already saved: an attachment failure must not block the navigation.
    private async Task SaveAttachmentsAsync(Guid purchaseId)
    {
        // With no captured component, there is nothing to save.
        if (_attachments is null) return;
        try
        {
            await _attachments.SaveAsync(purchaseId);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"La compra se guardó, pero no los comprobantes: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Shows one snackbar for each known outcome. Any other value shows nothing.
    /// </summary>
    private void NotifyPaymentDateSync(PaymentDateSync result)
    {
        switch (result)
        {
            case PaymentDateSync.Moved:
                Snackbar.Add("La fecha de los pagos también se actualizó.", Severity.Info);
                break;
            case PaymentDateSync.SkippedDiverging:
                Snackbar.Add("Los pagos tenían otra fecha o son cuotas: no se modificaron.", Severity.Info);
                break;
            case PaymentDateSync.SkippedLockedCycle:
                Snackbar.Add("Un pago está en un resumen cerrado o pagado: la fecha de los pagos no se modificó.",
                    Severity.Warning);
                break;
        }
    }

    /// <summary>
    /// Leaves without saving, through the navigation flow.
    /// </summary>
    private void Cancel() => Flow.Done();
}
