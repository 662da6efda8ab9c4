using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Enums;
using Lansanex.MyFinances.Core.Services;
using Microsoft.AspNetCore.Components;

namespace Lansanex.MyFinances.Maui.Pages.CreditCards;

[Route("/accounts/{AccountId:guid}/billing/{CycleId:guid}")]
public partial class BillingCycleDetail
{
    /// <summary>
    /// Starts true so the page is in its loading state before any data has been fetched.
    /// </summary>
    private bool _loading = true;
    private BillingCycle? _cycle;
    private Account? _card;
    private string _cardName = "";
    private bool _canSeeBalance;
    private bool _canEdit;

    /// <summary>
    /// Nullable, so "no date set" is kept distinct from any real date.
    /// </summary>
    private DateTime? _closingDate;
    private DateTime? _paymentDate;
    /// <summary>
    /// Collections start empty rather than null, so markup can iterate them before loading
    /// finishes.
    /// </summary>
    private List<Category> _categories = new();
    private List<TxRow> _items = new();
    private List<TxRow> _unassigned = new();
    private CycleActions? _actions;
    private bool _includeAfterClosing;
    private string? _unassignedSearch;

    private List<CurrencyTotal> _totalsByCurrency = new();
    private Dictionary<Guid, Currency> _currencies = new();

    private bool _addingCharges;
    private List<ChargeRow> _chargeRows = new();
    private List<AccountCurrency> _cardCurrencies = new();
    /// <summary>
    /// Stays null until a currency is chosen for new charges.
    /// </summary>
    private Guid? _chargeCurrencyId;
    private string? _chargeError;

    // payments (cycle-scoped) applied to the cycle + remaining balance per charge.
    private IReadOnlyList<CyclePayment> _payments = Array.Empty<CyclePayment>();
    private Dictionary<Guid, decimal> _remaining = new();
    /// <summary>
    /// Keyed by account id, like the currency lookup above.
    /// </summary>
    private Dictionary<Guid, string> _accountNames = new();
}
