using Lansanex.MyFinances.Application.DTOs;
using Lansanex.MyFinances.Application.Services.InstallmentPlans;
using Lansanex.MyFinances.Application.Services.Transactions;
using Lansanex.MyFinances.Application.Services.Templates;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Maui.Services.Navigation;
using Lansanex.MyFinances.Core.Billing;
using Lansanex.MyFinances.Core.Common;
using Lansanex.MyFinances.Core.Enums;
using Lansanex.MyFinances.Maui.Components.Shared;
using Lansanex.MyFinances.Maui.Resources.Localization;
using Microsoft.AspNetCore.Components;

namespace Lansanex.MyFinances.Maui.Pages.Transactions;

[Route("/transactions/new")]
[Route("/transactions/{Id:guid}/edit")]
public partial class TransactionForm : ComponentBase
{
    // ---------------- form fields ----------------

    private bool _isEdit;
    private bool _unsupportedEdit;
    private ForeignPaymentView _foreignPayment;
    private decimal _amount;
    /// <summary>
    /// The selection ids are nullable, so null stands for "nothing chosen" instead of an empty
    /// Guid.
    /// </summary>
    private Guid? _accountId;
    private Guid? _targetAccountId;
    private Guid? _categoryId;
    private string _description;
    private string _notes;
    private Guid? _currencyId;
    private Guid? _targetCurrencyId;
    private decimal _targetAmount;
    private Guid? _installmentPlanId;
    /// <summary>
    /// Number and total are nullable, so each can be left unset.
    /// </summary>
    private int? _installmentNumber;
    private int? _installmentTotal;
    private BillingCycle _lockedCycle;
    private TransactionLine _originalSingleLine;

    /// <summary>
    /// Whatever this holds is disposable, so it must be disposed when it is replaced or when the
    /// page goes away.
    /// </summary>
    private IDisposable _changes;

    private int _payeeSelectorVersion;
    private bool _splitEnabled;
    private Guid? _transferCategoryId;
    private Payee _selectedPayee;
    private decimal? _splitAmountOverride;
}
