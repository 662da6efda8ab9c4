using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Enums;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Infrastructure.Data;
using Lansanex.MyFinances.Maui.Models.Common;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Utils;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Lansanex.MyFinances.Maui.Pages.CreditCards;

public partial class BillingCycleDetail : ComponentBase
{
    private IEnumerable<TxRow> GetTxRows(Transaction t, List<TransactionLine> allLines, Dictionary<Guid, Category> cats)
    {
        var lines = allLines.Where(l => l.TransactionId == t.Id).ToList();
        if (lines.Count == 0)
            return [];

        if (lines.Count == 1)
        {
            var line = lines[0];
            string? cat = line.CategoryId.HasValue && cats.TryGetValue(line.CategoryId.Value, out var c) ? c.Name : null;
            return [new TxRow(t.Id, t.PurchaseId,
                t.Description ?? cat ?? "-",
                t.Date, line.Amount,
                line.EntryType == EntryType.Expense,
                t.InstallmentPlanId != null,
                t.InstallmentNumber.HasValue ? $"{t.InstallmentNumber}/{t.InstallmentPlan?.NumberOfInstallments ?? t.InstallmentNumber}" : "",
                line.UfCode, line.ExternalId)];
        }

        return lines.Select(l =>
        {
            string? cat = l.CategoryId.HasValue && cats.TryGetValue(l.CategoryId.Value, out var c) ? c.Name : null;
            return new TxRow(t.Id, t.PurchaseId,
                l.Notes ?? t.Description ?? cat ?? "-",
                t.Date, l.Amount,
                l.EntryType == EntryType.Expense, false, "", l.UfCode, l.ExternalId);
        });
    }

    protected override async Task OnInitializedAsync()
    {
        _cycle = await UnitOfWork.BillingCycles.GetByIdAsync(CycleId);
        if (_cycle == null)
        {
            _loading = false;
            return;
        }

        _closingDate = _cycle.ClosingDate;
        _paymentDate = _cycle.PaymentDate;

        _card = await UnitOfWork.Accounts.GetByIdAsync(AccountId);
        if (_card == null)
        {
            _loading = false;
            return;
        }

        _cardCurrencies = (await UnitOfWork.AccountCurrencies.FindAsync(ac => ac.AccountId == AccountId)).ToList();
        _chargeCurrencyId = _cardCurrencies.FirstOrDefault(ac => ac.IsPrimary)?.CurrencyId
                         ?? _cardCurrencies.FirstOrDefault()?.CurrencyId;
        _categories = (await UnitOfWork.Categories.GetAllAsync()).ToList();

        var userId = AuthService.UserId ?? Guid.Empty;
        if (userId != Guid.Empty)
        {
            var permsBulk = (await UnitOfWork.AccountPermissions.FindAsync(p => p.UserId == userId))
                .ToDictionary(p => p.AccountId);

            if (permsBulk.Count > 0 && !permsBulk.ContainsKey(AccountId))
            {
                _cycle = null;
                _loading = false;
                return;
            }

            if (permsBulk.TryGetValue(AccountId, out var perm))
            {
                _canSeeBalance = perm.CanSeeBalance;
                _canEdit = perm.Level >= PermissionLevel.Editor;
                _cardName = perm.Alias ?? _card.Name;
            }
            else
            {
                _cardName = _card.Name;
            }
        }
        else
        {
            _cardName = _card.Name;
        }

        await LoadAsync();
        _loading = false;
    }
}
