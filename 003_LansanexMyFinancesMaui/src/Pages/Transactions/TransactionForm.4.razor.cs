using Lansanex.MyFinances.Core.Models;
using Lansanex.MyFinances.Infrastructure.Data.Repositories.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Pages.Transactions;

[Route("/transactions/new")]
[Route("/transactions/{Id:guid}/edit")]
public partial class TransactionForm : ComponentBase
{
    [Inject] private ITransactionRepository TransactionRepository { get; set; } = default!;
    [Inject] private IAccountRepository AccountRepository { get; set; } = default!;
    [Inject] private ICategoryRepository CategoryRepository { get; set; } = default!;
    [Inject] private ISubCategoryRepository SubCategoryRepository { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public Guid? Id { get; set; }
    [SupplyParameterFromQuery(Name = "mode")] public string? ModeName { get; set; }

    private enum FormMode { Income, Expense, Transfer }

    /// <summary>
    /// Any missing or unrecognised mode, including null, falls back to Income, so a bad query
    /// string opens an income form rather than failing.
    /// </summary>
    private FormMode Mode => ModeName?.ToLowerInvariant() switch
    {
        "expense"  => FormMode.Expense,
        "transfer" => FormMode.Transfer,
        _          => FormMode.Income,
    };

    private List<Account>     _accounts         = [];
    private List<Category>    _categories       = [];
    private List<SubCategory> _allSubCategories = [];

    private Guid?   _accountId;
    private Guid?   _categoryId;
    private Guid?   _subCategoryId;
    private Guid?   _toAccountId;
    private decimal _amount;
    private DateTime _transactionDate = DateTime.Now;
    private string  _notes = string.Empty;
    private bool    _saving = false;

    /// <summary>
    /// Recomputed on every render from the selected category; with no category chosen the
    /// subcategory list is empty.
    /// </summary>
    private IEnumerable<SubCategory> _filteredSubCategories =>
        _categoryId is null
            ? []
            : _allSubCategories.Where(s => s.CategoryId == _categoryId);

    protected override async Task OnInitializedAsync()
    {
        // Transfers carry no category, but the list still loads expense categories so the picker
        // has data if shown.
        var categoryType = Mode switch
        {
            FormMode.Income  => CategoryType.Income,
            FormMode.Expense => CategoryType.Expense,
            _                => CategoryType.Expense,
        };

        _accounts   = (await AccountRepository.GetActiveAccountsAsync()).ToList();
        _categories = (await CategoryRepository.GetByTypeAsync(categoryType)).ToList();
        _allSubCategories = (await SubCategoryRepository.GetAllAsync()).ToList();
    }

    private async Task Save()
    {
        // Guards against a second click starting another create or update while the first is still
        // awaiting.
        if (_saving) return;

        if (_accountId is null) { Snackbar.Add("Selecione uma conta.", Severity.Warning); return; }
        // Category is required for income and expense only; transfers use a destination account
        // instead.
        if (Mode != FormMode.Transfer && _categoryId is null) { Snackbar.Add("Selecione uma categoria.", Severity.Warning); return; }
        if (Mode == FormMode.Transfer && _toAccountId is null) { Snackbar.Add("Selecione a conta destino.", Severity.Warning); return; }

        // Zero and negative amounts are rejected; the transaction type, not the sign, decides the
        // direction of money.
        if (_amount <= 0) { Snackbar.Add("Informe um valor maior que zero.", Severity.Warning); return; }

        _saving = true;

        var transaction = new Transaction
        {
            AccountId = _accountId!.Value,
            CategoryId = Mode != FormMode.Transfer ? _categoryId : null,
            SubCategoryId = Mode != FormMode.Transfer ? _subCategoryId : null,
            TransferToAccountId = Mode == FormMode.Transfer ? _toAccountId : null,
            Amount = _amount,
            TransactionDate = _transactionDate.Date,
            Notes = _notes.Trim(),
            Type = Mode switch
            {
                FormMode.Income => TransactionType.Income,
                FormMode.Transfer => TransactionType.Transfer,
                _ => TransactionType.Expense
            },
            Status = TransactionStatus.Paid
        };

        var result = Id is null
            ? await TransactionRepository.CreateAsync(transaction)
            : await TransactionRepository.UpdateAsync(Id.Value, transaction);

        if (!result.Success)
        {
            Snackbar.Add(result.ErrorMessage ?? "Erro ao salvar.", Severity.Error);
            // Resetting the flag lets the user correct the entry and retry after a failed save.
            _saving = false;
            return;
        }

        // Success returns to the previous screen through browser history, so the page is not reset
        // before leaving.
        await JS.InvokeVoidAsync("history.back");
    }
}
