/*
 * Blazor page, built directly in render-tree code, that shows one month's income, expense, balance
 * and savings rate, with each compared against the month before. The month and account scope live
 * in the shared ReportsPeriodState. The arrows and the month picker only write to that state. Its
 * Changed event, subscribed in OnInitializedAsync and removed in Dispose, copies the month into
 * _anchor and reruns LoadAsync. LoadAsync resolves the tenant's default currency and the report
 * account ids, fetches a two-month income/expense series, and derives the figures that
 * BuildRenderTree draws as metric cards and two proportional bars.
 */
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace Lansanex.MyFinances.Maui.Pages.Reports;

/// <summary>
/// Resumen del mes elegido (ingresos, egresos, balance, tasa de ahorro),
/// con comparativa contra el mes anterior si hay datos.
/// </summary>
[Route("/reports/monthly-summary")]
public class MonthlySummary : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplied by dependency injection, so they are set before OnInitializedAsync runs and are not
    /// null-checked.
    /// </summary>
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IAuthService AuthService { get; set; } = default!;
    [Inject] private ReportsPeriodState PeriodState { get; set; } = default!;
    [Inject] private ReportService ReportService { get; set; } = default!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render, which happens before LoadAsync finishes, shows the spinner
    /// instead of zero figures.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Fallbacks kept when the tenant has no matching default currency.
    /// </summary>
    private string _currencySymbol = "$";
    private int _currencyDecimalPlaces = 2;

    /// <summary>
    /// Always the first day of the shown month, so the comparison with currentMonthStart and the
    /// AddMonths calls land on month starts.
    /// </summary>
    private DateTime _anchor;
    // Bumped by each load, so a load overtaken by a newer one drops its result.
    private int _loadVersion;
    /// <summary>
    /// True for the current month or any later one; it disables the next-month arrow.
    /// </summary>
    private bool _isCurrentMonth;
    /// <summary>
    /// Taken from the service result; any value above zero shows the warning alert.
    /// </summary>
    private int _accountsWithoutRate;

    private decimal _income;
    private decimal _expense;
    private decimal _balance;
    /// <summary>
    /// Stored as a fraction and null when income is zero, so no division by zero occurs and the
    /// label shows a dash.
    /// </summary>
    private decimal? _savingsRate;
    /// <summary>
    /// Relative changes as fractions, null when the previous month's value is zero.
    /// </summary>
    private decimal? _incomeDelta;
    private decimal? _expenseDelta;
    private decimal? _balanceDelta;
    private decimal? _savingsRateDelta;

    // Max(ingresos, egresos, 0.01) — usado para la longitud relativa de las
    // barras horizontales Ingresos/Egresos (van por porcentaje).
    private double MaxIncomeExpense => (double)Math.Max(Math.Max(_income, _expense), 0.01m);
    /// <summary>
    /// Example: income 800 and expense 1000 give max 1000, so the bars are 80 and 100. When both
    /// are zero, the 0.01 floor keeps the division defined and both bars are 0.
    /// </summary>
    private double IncomeBarPercent => (double)_income / MaxIncomeExpense * 100;
    private double ExpenseBarPercent => (double)_expense / MaxIncomeExpense * 100;

    /// <summary>
    /// The page title, report selector and month toolbar are always emitted; the metrics and bars
    /// only once loading ends. Sequence numbers are fixed literals so the diff stays stable across
    /// the branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Resumen mensual — My Finances")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mb-2");
        builder.OpenComponent<ReportSelector>(5);
        builder.AddComponentParameter(6, "CurrentRoute", "/reports/monthly-summary");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "report-toolbar mb-3");
        builder.OpenComponent<AccountScopeToggle>(9);
        builder.CloseComponent();

        builder.OpenComponent<MudIconButton>(10);
        builder.AddComponentParameter(11, "Icon", Icons.Material.Filled.ChevronLeft);
        builder.AddComponentParameter(12, "Size", Size.Small);
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeMonth(-1)));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(14);
        builder.AddComponentParameter(15, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(16, "Style", "min-width:120px; text-align:center; cursor:pointer;");
        builder.AddComponentParameter(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMonthPickerAsync));
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(label => label.AddContent(19, MonthLabel(_anchor))));
        builder.CloseComponent();

        builder.OpenComponent<MudIconButton>(20);
        builder.AddComponentParameter(21, "Icon", Icons.Material.Filled.ChevronRight);
        builder.AddComponentParameter(22, "Size", Size.Small);
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeMonth(1)));
        // Stops forward navigation past the current month; the back arrow has no limit.
        builder.AddComponentParameter(24, "Disabled", _isCurrentMonth);
        builder.CloseComponent();
        builder.CloseElement();

        // Returns early, so the alert, grid and bars are not built while a load is running.
        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(25);
            builder.AddComponentParameter(26, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        if (_accountsWithoutRate > 0)
        {
            builder.OpenComponent<MudAlert>(27);
            builder.AddComponentParameter(28, "Severity", Severity.Warning);
            builder.AddComponentParameter(29, "Class", "mb-3");
            builder.AddComponentParameter(30, "Dense", true);
            builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(32, _accountsWithoutRate);
                alert.AddContent(33, " cuenta(s) sin cotizacion excluida(s) del calculo.");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudGrid>(34);
        builder.AddComponentParameter(35, "Class", "mb-4");
        builder.AddComponentParameter(36, "ChildContent", (RenderFragment)(grid =>
        {
            // Expenses are the only metric passed goodWhenPositive false, since a rise in spending
            // is the unfavourable direction.
            grid.AddContent(37, MetricItem("Ingresos", Money(_income), _incomeDelta, goodWhenPositive: true));
            grid.AddContent(38, MetricItem("Egresos", Money(_expense), _expenseDelta, goodWhenPositive: false));
            grid.AddContent(39, MetricItem("Balance", Money(_balance), _balanceDelta, goodWhenPositive: true));
            grid.AddContent(40, MetricItem("Tasa de ahorro", SavingsRateLabel(_savingsRate), _savingsRateDelta, goodWhenPositive: true, isPercentage: true));
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(41);
        builder.AddComponentParameter(42, "Class", "pa-3");
        builder.AddComponentParameter(43, "Elevation", 1);
        builder.AddComponentParameter(44, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(45);
            paper.AddComponentParameter(46, "Typo", Typo.overline);
            paper.AddComponentParameter(47, "Color", Color.Secondary);
            paper.AddComponentParameter(48, "Class", "mb-2 d-block");
            paper.AddComponentParameter(49, "ChildContent", (RenderFragment)(heading => heading.AddContent(50, "INGRESOS VS EGRESOS")));
            paper.CloseComponent();

            paper.AddContent(51, BarRow("Ingresos", IncomeBarPercent, Color.Success, Money(_income), "success", "mb-3"));
            paper.AddContent(52, BarRow("Egresos", ExpenseBarPercent, Color.Error, Money(_expense), "error", null));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps one MetricPaper in a grid item that spans full width on xs, half on sm and a quarter
    /// on md, so the four metrics fill one row at md. IsPercentage is only set when true, leaving
    /// the component's default otherwise.
    /// </summary>
    private static RenderFragment MetricItem(string label, string value, decimal? delta, bool goodWhenPositive, bool isPercentage = false) => builder =>
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 6);
        builder.AddComponentParameter(3, "md", 3);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MetricPaper>(5);
            item.AddComponentParameter(6, "Label", label);
            item.AddComponentParameter(7, "Value", value);
            item.AddComponentParameter(8, "Delta", delta);
            item.AddComponentParameter(9, "GoodWhenPositive", goodWhenPositive);
            if (isPercentage)
                item.AddComponentParameter(10, "IsPercentage", true);
            item.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Shows the label above a linear bar filled to percent, with the amount written inside the bar
    /// in the text colour of the palette entry named by paletteName. A null barClass omits the
    /// Class parameter.
    /// </summary>
    private static RenderFragment BarRow(string label, double percent, Color color, string amount, string paletteName, string? barClass) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body2);
        builder.AddComponentParameter(2, "Class", "mb-1");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, label)));
        builder.CloseComponent();

        builder.OpenComponent<MudProgressLinear>(5);
        builder.AddComponentParameter(6, "Color", color);
        builder.AddComponentParameter(7, "Value", percent);
        builder.AddComponentParameter(8, "Size", Size.Large);
        builder.AddComponentParameter(9, "Rounded", true);
        if (barClass is not null)
            builder.AddComponentParameter(10, "Class", barClass);
        builder.AddComponentParameter(11, "Style", "height:32px;");
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(bar =>
        {
            bar.OpenComponent<MudText>(13);
            bar.AddComponentParameter(14, "Typo", Typo.body2);
            bar.AddComponentParameter(15, "Style", $"font-weight:600; color:var(--mud-palette-{paletteName}-text);");
            bar.AddComponentParameter(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, amount)));
            bar.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// The subscription is made before the first load, so a period change during that load still
    /// triggers a reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _anchor = new DateTime(PeriodState.AnchorMonth.Year, PeriodState.AnchorMonth.Month, 1);
        PeriodState.Changed += OnPeriodChanged;
        await LoadAsync();
    }

    /// <summary>
    /// Fired by shared state outside this component's own UI events, so the reload is marshalled
    /// with InvokeAsync. StateHasChanged is then called explicitly to re-render.
    /// </summary>
    private void OnPeriodChanged()
    {
        _anchor = new DateTime(PeriodState.AnchorMonth.Year, PeriodState.AnchorMonth.Month, 1);
        _ = InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });
    }

    /// <summary>
    /// Does not reload by itself; the page only updates through OnPeriodChanged when PeriodState
    /// raises Changed.
    /// </summary>
    private void ChangeMonth(int delta)
    {
        PeriodState.AnchorMonth = PeriodState.AnchorMonth.AddMonths(delta);
    }

    /// <summary>
    /// Writes back only a non-cancelled result whose Data is a DateTime. Any day of the month is
    /// accepted because the anchor is normalised to day 1 in OnPeriodChanged.
    /// </summary>
    private async Task OpenMonthPickerAsync()
    {
        var parameters = new DialogParameters<MonthYearPickerDialog> { { x => x.CurrentMonth, _anchor } };
        var options = new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true, CloseButton = true };
        var dialog = await DialogService.ShowAsync<MonthYearPickerDialog>("Elegir mes", parameters, options);
        var result = await dialog.Result;
        if (result is { Canceled: false, Data: DateTime picked })
            PeriodState.AnchorMonth = picked;
    }

    private async Task LoadAsync()
    {
        // Captures this call's version; the check after the report await compares it with the
        // field.
        var version = ++_loadVersion;
        _loading = true;

        var today = DateTime.Today;
        var currentMonthStart = new DateTime(today.Year, today.Month, 1);
        // Future months also count as current, so the next arrow stays disabled for them.
        _isCurrentMonth = _anchor >= currentMonthStart;

        // A missing tenant id becomes Guid.Empty. A null tenant makes the currency match fail,
        // which falls back to "$" and 2 decimals.
        var tenant = await UnitOfWork.Tenants.GetByIdAsync(AuthService.TenantId ?? Guid.Empty);
        var defaultCurrency = (await UnitOfWork.Currencies.GetAllAsync()).FirstOrDefault(c => c.Id == tenant?.DefaultCurrencyId);
        _currencySymbol = defaultCurrency?.Symbol ?? "$";
        _currencyDecimalPlaces = defaultCurrency?.DecimalPlaces ?? 2;

        var defaultCurrencyId = defaultCurrency?.Id ?? Guid.Empty;
        var userId = AuthService.UserId ?? Guid.Empty;
        var reportAccountIds = await ReportService.GetReportAccountIdsAsync(userId, PeriodState.AccountScope);

        // Dos meses: el anterior (para la comparativa) y el actual.
        var prevMonthStart = _anchor.AddMonths(-1);
        var nextMonthStart = _anchor.AddMonths(1);

        var months = await ReportService.GetIncomeExpenseByMonthAsync(
            prevMonthStart, nextMonthStart, defaultCurrencyId, reportAccountIds);
        // A newer load (another month or scope) started while this one awaited: its figures and
        // the loading flag are left to it.
        if (version != _loadVersion) return;

        _accountsWithoutRate = months.AccountsWithoutRate;

        // A month absent from the result yields null and then zeros below.
        var current = months.Months.FirstOrDefault(m => m.Year == _anchor.Year && m.Month == _anchor.Month);
        var previous = months.Months.FirstOrDefault(m => m.Year == prevMonthStart.Year && m.Month == prevMonthStart.Month);

        _income = current?.Income ?? 0m;
        _expense = current?.Expense ?? 0m;
        _balance = _income - _expense;
        // Example: income 2000 and expense 1500 give balance 500 and rate 0.25. Expense above
        // income makes the rate negative.
        _savingsRate = _income == 0 ? null : _balance / _income;

        var prevIncome = previous?.Income ?? 0m;
        var prevExpense = previous?.Expense ?? 0m;
        var prevBalance = prevIncome - prevExpense;
        var prevRate = prevIncome == 0 ? (decimal?)null : prevBalance / prevIncome;

        _incomeDelta = Delta(_income, prevIncome);
        _expenseDelta = Delta(_expense, prevExpense);
        _balanceDelta = Delta(_balance, prevBalance);
        // Difference in rate points, not relative: 0.25 against 0.20 gives 0.05. It stays null
        // unless both months had income.
        _savingsRateDelta = _savingsRate.HasValue && prevRate.HasValue
            ? _savingsRate.Value - prevRate.Value
            : null;

        _loading = false;
    }

    /// <summary>
    /// Dividing by the absolute previous value keeps the sign matching the direction of change. A
    /// balance moving from −200 to 100 gives (100 + 200) / 200 = 1.5, an increase of 150%.
    /// </summary>
    private static decimal? Delta(decimal current, decimal previous)
        => previous == 0 ? null : (current - previous) / Math.Abs(previous);

    /// <summary>
    /// The symbol and the decimal count both come from the last successful currency lookup in
    /// LoadAsync.
    /// </summary>
    private string Money(decimal value) => _currencySymbol + " " + CurrencyFormatting.ToCurrencyString(value, _currencyDecimalPlaces);
    /// <summary>
    /// P1 multiplies by 100 and keeps one decimal, so 0.25 shows as 25.0 with the current culture's
    /// percent symbol.
    /// </summary>
    private static string SavingsRateLabel(decimal? rate) => rate.HasValue ? rate.Value.ToString("P1") : "—";
    /// <summary>
    /// Month runs from 1 to 12, hence the −1 to index the name array.
    /// </summary>
    private static string MonthLabel(DateTime d) => $"{MonthNames.Spanish[d.Month - 1]} {d.Year}";

    /// <summary>
    /// Unsubscribing stops the shared state from holding this page and calling OnPeriodChanged
    /// after the page is gone.
    /// </summary>
    public void Dispose()
    {
        PeriodState.Changed -= OnPeriodChanged;
    }
}
