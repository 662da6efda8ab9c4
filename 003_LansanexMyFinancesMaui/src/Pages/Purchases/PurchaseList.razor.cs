/*
 * Builds the purchase listing page: it loads the current user's purchases along with payees,
 * currencies, categories, items and linked payment transactions, works out how much of each
 * purchase is paid and its status, then filters the list and groups it by day. Filter values live
 * in the injected PurchaseListViewState, and the private properties below only forward to it, so
 * they outlast the component instance. ReloadAsync rebuilds _all and ends in ApplyFilter, which
 * rebuilds _filteredByDay; the change handlers call ApplyFilter again. The component subscribes to
 * sync state changes on init and unsubscribes in Dispose.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Shared;
using IDialogService = MudBlazor.IDialogService;

namespace Lansanex.MyFinances.Maui.Pages.Purchases;

public partial class PurchaseList : IDisposable
{
    [Inject] private PurchaseListViewState State { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private PurchaseService PurchaseService { get; set; } = null!;
    [Inject] private ISyncManager SyncManager { get; set; } = null!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = null!;

    /// <summary>
    /// Stays true until the first ReloadAsync in OnInitializedAsync completes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Every loaded purchase of the current user, already projected and ordered; filtering never
    /// modifies it, so filters can change without touching the repositories.
    /// </summary>
    private List<PurchaseItem> _all = [];
    /// <summary>
    /// One group per calendar date, newest day first, rebuilt by each ApplyFilter call.
    /// </summary>
    private List<IGrouping<DateTime, PurchaseItem>> _filteredByDay = [];
    /// <summary>
    /// Sorted by display name; feeds the payee autocomplete and resolves the persisted payee id.
    /// </summary>
    private List<Payee> _payees = [];

    // Filtros (fuente de verdad; persistida en State)
    private DateTime? _filterFrom { get => State.FilterFrom; set => State.FilterFrom = value; }
    private DateTime? _filterTo { get => State.FilterTo; set => State.FilterTo = value; }
    private Payee? _filterSelectedPayee
    {
        // Only the id is persisted, so before the first reload, or if that payee is no longer
        // loaded, this returns null and ApplyFilter applies no payee filter.
        get => _payees.FirstOrDefault(p => p.Id == State.FilterPayeeId);
        set => State.FilterPayeeId = value?.Id;
    }
    private StatusFilter _filterStatus { get => State.FilterStatus; set => State.FilterStatus = value; }
    private bool _includeFuture { get => State.IncludeFuture; set => State.IncludeFuture = value; }
    private bool _manualDateEdit { get => State.ManualDateEdit; set => State.ManualDateEdit = value; }
    private string? _activePreset { get => State.ActivePreset; set => State.ActivePreset = value; }
    private string? _lastPreset { get => State.LastPreset; set => State.LastPreset = value; }
    /// <summary>
    /// True only while ApplyPreset assigns the range, so a date change handler reached in that
    /// window stores the value without flagging a manual edit or clearing the preset.
    /// </summary>
    private bool _settingByPreset;
    private bool _filtersOpen;

    // ?status=... (entrada puntual desde otra pantalla: dashboard, drill-ins...)
    [SupplyParameterFromQuery(Name = "status")]
    public string? StatusParam { get; set; }

    private static readonly IReadOnlyList<(string Id, string Label)> PeriodPresets = PeriodPresetPicker.ListPresets;

    private static readonly IReadOnlyList<(string Id, string Label)> PresetOptions = PeriodPresets;

    /// <summary>
    /// Culture used for the month names shown in FilterSummary.
    /// </summary>
    private static readonly CultureInfo EsAr = new("es-AR");

    private static bool PresetUsesFutureToggle(string? presetId)
        => PeriodPresetPicker.UsesFutureToggle(presetId);

    /// <summary>
    /// Flattened, read-only view of one purchase, built in ReloadAsync, with precomputed paid
    /// status and search inputs.
    /// </summary>
    private sealed record PurchaseItem
    {
        public Guid Id { get; init; }
        public string Description { get; init; } = string.Empty;
        public Guid? PayeeId { get; init; }
        public string? PayeeName { get; init; }
        public DateTime Date { get; init; }
        public decimal TotalAmount { get; init; }
        public decimal PaidAmount { get; init; }
        public int DecimalPlaces { get; init; } = 2;
        public PurchaseStatus Status { get; init; }
        /// <summary>
        /// Clamped at zero, so a purchase of 100 with 120 paid shows 0 remaining rather than -20.
        /// </summary>
        public decimal RemainingAmount => Math.Max(0m, TotalAmount - PaidAmount);
        public IReadOnlyList<string> SearchTexts { get; init; } = [];
        public IReadOnlyList<decimal> SearchAmounts { get; init; } = [];
    }

    /// <summary>
    /// A visible active filter: its label plus the action that removes just that filter.
    /// </summary>
    private sealed record FilterChip(string Label, Func<Task> Clear);

    private enum PurchaseStatus { Pending, Partial, Paid }

    /// <summary>
    /// The query parameter always overwrites the persisted status; with no or an unrecognized
    /// ?status the status filter resets to All, even if an earlier visit had set one.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Estado desde ?status=...; sin status => todas.
        _filterStatus = StatusParam?.ToLowerInvariant() switch
        {
            "outstanding" => StatusFilter.Outstanding,
            "pending" => StatusFilter.Pending,
            "partial" => StatusFilter.Partial,
            "paid" => StatusFilter.Paid,
            _ => StatusFilter.All
        };

        // Primera entrada en sesión: último mes. Después queda lo que se había filtrado.
        if (!State.Initialized)
        {
            // _all is still empty here, so the filtering ApplyPreset triggers has nothing to show;
            // the effective filtering happens at the end of ReloadAsync.
            ApplyPreset("rolling1");
            State.Initialized = true;
        }

        // Reaccionar a pulls / cambios de estado de sync
        SyncManager.StateChanged += OnSyncStateChanged;

        // The handler is attached before this load, so a sync that finishes meanwhile triggers a
        // second reload.
        await ReloadAsync();
        _loading = false;
    }

    public void Dispose() => SyncManager.StateChanged -= OnSyncStateChanged;

    /// <summary>
    /// InvokeAsync runs the reload on the component's dispatcher, and StateHasChanged is needed
    /// because this update does not come from a UI event; other sync states are ignored.
    /// </summary>
    private void OnSyncStateChanged(object? sender, SyncState state)
    {
        if (state == SyncState.Synced || state == SyncState.HasConflicts)
            InvokeAsync(async () => { await ReloadAsync(); StateHasChanged(); });
    }

    private async Task ReloadAsync()
    {
        UnitOfWork.ClearChangeTracker();

        // With no user id the comparison uses Guid.Empty, so only purchases whose creator id is
        // Guid.Empty are kept.
        var userId = await AuthService.EnsureUserIdAsync() ?? Guid.Empty;
        var purchases = (await UnitOfWork.Purchases.GetAllAsync())
            .Where(p => p.CreatedByUserId == userId)
            .ToList();

        var payeesRaw = (await UnitOfWork.Payees.GetAllAsync()).ToList();
        _payees = payeesRaw.OrderBy(p => p.DisplayName).ToList();
        var payeesById = payeesRaw.ToDictionary(p => p.Id);

        var currenciesById = (await UnitOfWork.Currencies.GetAllAsync()).ToDictionary(c => c.Id);
        var categoriesById = (await UnitOfWork.Categories.GetAllAsync()).ToDictionary(c => c.Id);

        // Ítems de estas compras (incluye texto + montos para la búsqueda)
        var purchaseIds = purchases.Select(p => p.Id).ToHashSet();
        // Purchases without items have no entry here; the projection falls back to an empty list.
        var itemsByPurchase = (await UnitOfWork.PurchaseItems
                .FindAsync(i => purchaseIds.Contains(i.PurchaseId)))
            .GroupBy(i => i.PurchaseId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Pagos (Expense) vinculados a estas compras
        var linkedTxs = (await UnitOfWork.Transactions.FindAsync(t => t.PurchaseId.HasValue))
            .Where(t => purchaseIds.Contains(t.PurchaseId!.Value))
            .ToList();
        // Only debit lines of the linked transactions count towards the paid amount.
        var linkedTxIds = linkedTxs.Select(t => t.Id).ToHashSet();
        var linkedLines = (await UnitOfWork.TransactionLines
                .FindAsync(l => linkedTxIds.Contains(l.TransactionId) && l.EntryType == EntryType.Debit))
            .ToList();

        // Per transaction, each line adds SettledAmount when set, else Amount: lines of 50
        // (settled 48) and 30 (unsettled) give 78.
        var paidByTxId = linkedLines
            .GroupBy(l => l.TransactionId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.SettledAmount ?? l.Amount));
        // Transactions with no debit lines add 0 through GetValueOrDefault, so they never change
        // the paid total.
        var paidByPurchase = linkedTxs
            .GroupBy(t => t.PurchaseId!.Value)
            .ToDictionary(g => g.Key,
                g => g.Sum(t => paidByTxId.GetValueOrDefault(t.Id)));

        _all = ListingOrder.OrderForListing(purchases, p => p.Date, p => p.CreatedAt)
            .Select(p =>
            {
                var paid = paidByPurchase.GetValueOrDefault(p.Id);
                // Zero or less paid is checked first: for a total of 100, paid 0 gives Pending, 40
                // gives Partial, 100 or 120 gives Paid; a total of 0 with nothing paid is Pending.
                var status = paid <= 0m ? PurchaseStatus.Pending
                           : paid >= p.TotalAmount ? PurchaseStatus.Paid
                           : PurchaseStatus.Partial;
                // Two decimal places when the purchase has no currency or its currency is not
                // among those loaded.
                var decimalPlaces = p.CurrencyId.HasValue && currenciesById.TryGetValue(p.CurrencyId.Value, out var cur)
                    ? cur.DecimalPlaces : 2;
                var items = itemsByPurchase.GetValueOrDefault(p.Id) ?? [];

                var payeeName = p.PayeeId.HasValue && payeesById.TryGetValue(p.PayeeId.Value, out var payee)
                    ? payee.DisplayName
                    : null;

                // Nulls (no payee, no notes, an item with no or an unknown category) are passed to
                // ListingSearch as they are.
                var searchTexts = new List<string?> { p.Description, payeeName, p.Notes };
                searchTexts.AddRange(items.Select(i => i.Description));
                searchTexts.AddRange(items.Select(i =>
                    i.CategoryId.HasValue && categoriesById.TryGetValue(i.CategoryId.Value, out var c) ? c.Name : null));

                // SearchAmounts holds each item amount followed by the purchase total, so a search
                // can match either.
                return new PurchaseItem
                {
                    Id = p.Id,
                    Description = p.DisplayDescription(payeeName),
                    PayeeId = p.PayeeId,
                    PayeeName = payeeName,
                    Date = p.Date,
                    TotalAmount = p.TotalAmount,
                    PaidAmount = paid,
                    DecimalPlaces = decimalPlaces,
                    Status = status,
                    SearchTexts = searchTexts,
                    SearchAmounts = items.Select(i => i.Amount).Append(p.TotalAmount).ToList()
                };
            })
            .ToList();

        ApplyFilter();
    }

    /// <summary>
    /// Date bounds compare calendar dates only and are inclusive, so a purchase at 23:30 on the To
    /// day is still listed; a null bound leaves that side open.
    /// </summary>
    private void ApplyFilter()
    {
        var search = new ListingSearch(_searchText);
        var filtered = _all
            .Where(p => search.Matches(p.SearchTexts, p.SearchAmounts))
            .Where(p => !_filterFrom.HasValue || p.Date.Date >= _filterFrom.Value.Date)
            .Where(p => !_filterTo.HasValue || p.Date.Date <= _filterTo.Value.Date)
            .Where(p => _filterSelectedPayee == null || p.PayeeId == _filterSelectedPayee.Id)
            .Where(p => _filterStatus switch
            {
                StatusFilter.Paid => p.Status == PurchaseStatus.Paid,
                StatusFilter.Partial => p.Status == PurchaseStatus.Partial,
                StatusFilter.Pending => p.Status == PurchaseStatus.Pending,
                StatusFilter.Outstanding => p.Status != PurchaseStatus.Paid,
                _ => true
            });

        // Days with no matching purchase simply produce no group.
        _filteredByDay = filtered
            .GroupBy(p => p.Date.Date)
            .OrderByDescending(g => g.Key)
            .ToList();
    }

    /// <summary>
    /// The range comes from PeriodPresetPicker using the current future toggle; the preset becomes
    /// both active and last, and the manual-edit flag is cleared.
    /// </summary>
    private void ApplyPreset(string presetId)
    {
        _settingByPreset = true;
        (_filterFrom, _filterTo) = PeriodPresetPicker.ListRange(presetId, _includeFuture);

        _activePreset = presetId;
        _lastPreset = presetId;
        _manualDateEdit = false;
        _settingByPreset = false;
        ApplyFilter();
    }

    private void OnFilterFromChanged(DateTime? d)
    {
        // Returning on an unchanged value keeps a picker that reports the same date from detaching
        // the active preset.
        if (d == _filterFrom) return;
        _filterFrom = d;
        if (_settingByPreset) return;
        // A manual date edit drops the active preset but keeps _lastPreset, so ResetToLastPreset
        // can restore it.
        _manualDateEdit = true;
        _activePreset = null;
        ApplyFilter();
    }

    private void OnFilterToChanged(DateTime? d)
    {
        if (d == _filterTo) return;
        _filterTo = d;
        if (_settingByPreset) return;
        _manualDateEdit = true;
        _activePreset = null;
        ApplyFilter();
    }

    private void OnIncludeFutureChanged(bool value)
    {
        // El toggle vive en la fila de rango y aplica a los presets que usan hoy como
        // techo (Último mes / Últimos 3 meses): recalcula si hay un preset elegido.
        _includeFuture = value;
        // Without an active preset that uses the toggle, the list is not refiltered; the stored
        // value applies the next time such a preset is applied.
        if (_activePreset != null && PresetUsesFutureToggle(_activePreset))
            ApplyPreset(_activePreset);
    }

    private void ResetToLastPreset()
    {
        if (_lastPreset != null)
            ApplyPreset(_lastPreset);
    }

    private string? _searchText { get => State.Search; set => State.Search = value; }

    private void OnSearchChanged(string? text)
    {
        // Null is stored as empty, which the search chip treats as no search.
        _searchText = text ?? string.Empty;
        ApplyFilter();
    }

    /// <summary>
    /// Counts only the search, payee and status chips; date ranges are not counted.
    /// </summary>
    private int ActiveFilterCount => ActiveFilterChips().Count();

    private string ResultCountLabel
    {
        get
        {
            // Total purchases across all day groups, not the number of days.
            var count = _filteredByDay.Sum(g => g.Count());
            return count == 1 ? "1 compra" : $"{count} compras";
        }
    }

    private static string StatusLabel(StatusFilter status) => status switch
    {
        StatusFilter.Outstanding => "Con saldo pendiente",
        StatusFilter.Pending => "Sin pagos",
        StatusFilter.Partial => "Parciales",
        StatusFilter.Paid => "Pagadas",
        _ => "Todas"
    };

    /// <summary>
    /// Lazily yields up to three chips in a fixed order: search, payee, status; each Clear resets
    /// only its own filter and refilters.
    /// </summary>
    private IEnumerable<FilterChip> ActiveFilterChips()
    {
        if (!string.IsNullOrWhiteSpace(_searchText))
            yield return new FilterChip("\"" + _searchText.Trim() + "\"", () =>
            {
                OnSearchChanged(string.Empty);
                return Task.CompletedTask;
            });

        var payee = _filterSelectedPayee;
        if (payee != null)
            yield return new FilterChip(payee.DisplayName, () =>
            {
                _filterSelectedPayee = null;
                ApplyFilter();
                return Task.CompletedTask;
            });

        if (_filterStatus != StatusFilter.All)
            yield return new FilterChip(StatusLabel(_filterStatus), () =>
            {
                _filterStatus = StatusFilter.All;
                ApplyFilter();
                return Task.CompletedTask;
            });
    }

    private string FilterSummary()
    {
        // After a manual edit the literal bounds are described; otherwise the text follows the
        // active preset, falling back to "Sin filtro de fechas" when there is none.
        if (_manualDateEdit)
        {
            return (_filterFrom, _filterTo) switch
            {
                (null, null) => "Todas las fechas",
                ({ } from, null) => $"Desde el {from:dd/MM/yyyy}",
                (null, { } to) => $"Hasta el {to:dd/MM/yyyy}",
                ({ } from, { } to) => $"Del {from:dd/MM/yyyy} al {to:dd/MM/yyyy}"
            };
        }

        var today = DateTime.Today.ToString("dd/MM/yyyy");
        return _activePreset switch
        {
            "monthCurrent" => "Mes actual (" + DateTime.Today.ToString("MMMM 'de' yyyy", EsAr) + ")",
            "monthPrev" => "Mes anterior (" + DateTime.Today.AddMonths(-1).ToString("MMMM 'de' yyyy", EsAr) + ")",
            "rolling1" => _includeFuture
                ? "Últimos 30 días · incluyendo futuras"
                : "Últimos 30 días · hasta hoy (" + today + ")",
            "rolling3" => _includeFuture
                ? "Últimos 3 meses · incluyendo futuras"
                : "Últimos 3 meses · hasta hoy (" + today + ")",
            "yearCurrent" => $"Año {DateTime.Today.Year}",
            "all" => "Todas las fechas",
            _ => "Sin filtro de fechas"
        };
    }

    private Task<IEnumerable<Payee>> SearchPayeesFilter(string search, CancellationToken cancellationToken)
    {
        // A blank query returns every payee; otherwise a case-insensitive substring match on the
        // display name.
        if (string.IsNullOrWhiteSpace(search))
            return Task.FromResult(_payees.AsEnumerable());

        return Task.FromResult(_payees.Where(p => p.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)));
    }

    private void OnEditClick(Guid id) => Navigation.NavigateTo($"/purchases/{id}/edit");

    /// <summary>
    /// ShowMessageBoxAsync yields a nullable bool, so only an explicit confirmation proceeds;
    /// cancelling or closing the dialog leaves the purchase untouched.
    /// </summary>
    private async Task DeleteAsync(Guid id)
    {
        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Eliminar compra",
            "Se eliminará la compra y todos sus ítems. Las transacciones de pago vinculadas quedarán como movimientos sueltos (sin compra asociada) y los comprobantes vuelven a la bandeja. ¿Continuar?",
            yesText: "Eliminar", cancelText: "Cancelar");
        if (confirmed != true) return;

        await PurchaseService.DeleteAsync(id);
        // Reloads everything rather than removing one row, since deletion also changes linked
        // transactions.
        await ReloadAsync();
    }
}
