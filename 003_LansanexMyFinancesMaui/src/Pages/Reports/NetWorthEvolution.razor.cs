using Lansanex.MyFinances.Core.Entities;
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
/// Evolucion del patrimonio neto: acompana la evolucion del saldo fin de mes de las
/// cuentas seleccionadas para la ventana elegida (6, 12 o 24 meses), convertido a la
/// moneda por defecto. Carga al abrir el reporte y se recarga al cambiar la ventana
/// o el periodo/alcance de cuentas compartido de los Reportes.
/// </summary>
[Route("/reports/net-worth")]
public class NetWorthEvolution : ComponentBase, IDisposable
{
    [Inject] private ReportService ReportService { get; set; } = null!;
    [Inject] private IUnitOfWork UnitOfWork { get; set; } = null!;
    [Inject] private ReportsPeriodState PeriodState { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;
    private static readonly int[] WindowPresets = [6, 12, 24];
    private bool _loading = true;
    private int _windowMonths = 12;
    // Bumped by each load, so a load overtaken by a newer one drops its result.
    private int _loadVersion;
    private string _currencySymbol = "$";
    private int _currencyDecimalPlaces = 2;
    private int _accountsWithoutRate;
    private decimal _currentBalance;
    private List<ChartSeries<double>> _series = [];
    private string[] _labels = [];
    private double _yAxisRoundUnit = 100_000;
    private readonly LineChartOptions _chartOptions = new()
    {
        MaxNumYAxisTicks = 7,
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title shown in the window or tab.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Evolucion de patrimonio — My Finances")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mb-2");
        builder.OpenComponent<ReportSelector>(6);
        builder.AddComponentParameter(7, "CurrentRoute", "/reports/net-worth");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "report-toolbar mb-3");
        builder.OpenComponent<AccountScopeToggle>(11);
        builder.CloseComponent();
        // Each chip reloads the report with its own window length; the filled chip marks the
        // active one.
        foreach (var preset in WindowPresets)
        {
            // Copies the preset so each chip's click handler keeps its own value.
            var w = preset;
            builder.OpenComponent<MudChip<int>>(12);
            builder.AddComponentParameter(13, "Size", Size.Small);
            builder.AddComponentParameter(14, "Variant", _windowMonths == w ? Variant.Filled : Variant.Outlined);
            builder.AddComponentParameter(15, "Color", _windowMonths == w ? Color.Primary : Color.Default);
            builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeWindow(w)));
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(18, w);
                chip.AddContent(19, " m");
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (_loading)
        {
            builder.OpenComponent<MudProgressCircular>(20);
            builder.AddComponentParameter(21, "Indeterminate", true);
            builder.CloseComponent();
            // While loading, nothing below the toolbar is rendered, so the alert and chart never
            // show stale or empty data.
            return;
        }

        if (_accountsWithoutRate > 0)
        {
            builder.OpenComponent<MudAlert>(22);
            builder.AddComponentParameter(23, "Severity", Severity.Warning);
            builder.AddComponentParameter(24, "Class", "mb-3");
            builder.AddComponentParameter(25, "Dense", true);
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(27, _accountsWithoutRate);
                alert.AddContent(28, " cuenta(s) sin cotizacion excluida(s) del calculo.");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudPaper>(29);
        builder.AddComponentParameter(30, "Class", "pa-4 mb-3");
        builder.AddComponentParameter(31, "Elevation", 2);
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(33);
            paper.AddComponentParameter(34, "Typo", Typo.caption);
            paper.AddComponentParameter(35, "Color", Color.Secondary);
            paper.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, "PATRIMONIO ACTUAL")));
            paper.CloseComponent();

            paper.OpenComponent<MudText>(39);
            paper.AddComponentParameter(40, "Typo", Typo.h4);
            paper.AddAttribute(41, "ChildContent", (RenderFragment)(text => text.AddContent(42, Money(_currentBalance))));
            paper.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(43);
        builder.AddComponentParameter(44, "Class", "pa-3");
        builder.AddComponentParameter(45, "Elevation", 1);
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudChart<double>>(47);
            paper.AddComponentParameter(48, "ChartType", ChartType.Line);
            paper.AddComponentParameter(49, "ChartSeries", _series);
            paper.AddComponentParameter(50, "ChartLabels", _labels);
            paper.AddComponentParameter(51, "ChartOptions", _chartOptions);
            paper.AddComponentParameter(52, "Width", "100%");
            paper.AddComponentParameter(53, "Height", "300px");
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The lambda reads the fields each time the chart formats a tick, so a new symbol or
        // rounding unit from LoadAsync applies without reassigning the chart options.
        _chartOptions.YAxisToStringFunc = y => $"{_currencySymbol} {RoundToUnit(y, _yAxisRoundUnit):N0}";
        // Subscribed here and removed in Dispose, so the shared state doesn't keep this page alive
        // or call into it after it closes.
        PeriodState.Changed += OnPeriodChanged;
        await LoadAsync();
    }

    private void OnPeriodChanged() =>
        _ = InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });

    private async Task ChangeWindow(int months)
    {
        _windowMonths = months;
        // No explicit StateHasChanged is needed, because the chip's EventCallback re-renders the
        // page once this completes.
        await LoadAsync();
    }

    /// <summary>
    /// Ventana fija de <c>_windowMonths</c> meses que termina en el inicio del mes
    /// SIGUIENTE al actual, pedida a <see cref="ReportService.GetNetWorthByMonthAsync"/>
    /// para las cuentas del alcance elegido y convertida a la moneda por defecto.
    /// </summary>
    private async Task LoadAsync()
    {
        var version = ++_loadVersion;
        // The spinner only appears if the component renders during one of the awaits below.
        _loading = true;
        var today = DateTime.Today;
        var currentMonthStart = new DateTime(today.Year, today.Month, 1);
        // The end is exclusive and lies one month ahead, so the window includes the current month.
        // With 12 months, the start is the first day of the month eleven months before the current
        // one.
        var windowEnd = currentMonthStart.AddMonths(1);
        var windowStart = windowEnd.AddMonths(-_windowMonths);

        var tenant = await UnitOfWork.Tenants.GetByIdAsync(AuthService.TenantId ?? Guid.Empty);
        var defaultCurrency = (await UnitOfWork.Currencies.GetAllAsync())
            .FirstOrDefault(c => c.Id == tenant?.DefaultCurrencyId);
        _currencySymbol = defaultCurrency?.Symbol ?? "$";
        _currencyDecimalPlaces = defaultCurrency?.DecimalPlaces ?? 2;
        // Guid.Empty is passed when there is no default currency; the conversion then depends on
        // how ReportService handles that id.
        var targetCurrencyId = defaultCurrency?.Id ?? Guid.Empty;

        // Guid.Empty is used when no user is signed in.
        var userId = AuthService.UserId ?? Guid.Empty;
        var accountIds = await ReportService.GetReportAccountIdsAsync(userId, PeriodState.AccountScope);
        var result = await ReportService.GetNetWorthByMonthAsync(windowStart, windowEnd, targetCurrencyId, accountIds);
        // A newer load (another window or scope) started while this one awaited: the fields and
        // the loading flag are left to it.
        if (version != _loadVersion) return;

        _accountsWithoutRate = result.AccountsWithoutRate;
        // The last month in the window is the current month, so its balance is shown as the
        // current net worth. When no months are returned, it shows 0.
        _currentBalance = result.Months.LastOrDefault()?.Balance ?? 0m;

        // El eje Y se redondea a una decima del orden de magnitud del valor maximo,
        // no a un multiplo fijo de 100.000: para rangos amplios sigue leyendose en
        // miles, y para patrimonios chicos muestra digitos propios en vez de varios
        // valores identicos.
        var maxAbs = result.Months.Count > 0 ? result.Months.Max(m => Math.Abs((double)m.Balance)) : 0;
        // Example: a maximum of 345,000 gives magnitude 100,000 and a unit of 10,000, so ticks
        // read like 340,000 rather than 300,000.
        _yAxisRoundUnit = NiceRoundUnit(maxAbs);

        // Labels and data come from the same month list, so they stay aligned one to one.
        _labels = ThinLabels(result.Months.Select(m => ShortMonthLabel(m.Year, m.Month)).ToArray());
        _series =
        [
            new ChartSeries<double>
            {
                Name = "Patrimonio",
                Data = new ChartData<double>(result.Months.Select(m => (double)m.Balance).ToList()),
                TooltipYValueFormat = "'" + _currencySymbol + "' #,##0.00",
            }
        ];
        _loading = false;
    }

    /// <summary>Rotulo corto del mes para el eje X del reporte, ej. "Mar 26".</summary>
    private static string ShortMonthLabel(int year, int month) =>
        $"{MonthNames.Spanish[month - 1][..3]} {year % 100:D2}";

    /// <summary>
    /// Si quedan todas las etiquetas del eje X visibles se amontonan (sobre todo en
    /// ventanas de 24 meses): se deja visible como mucho ~8 de ellas, a intervalos
    /// regulares, y se vacian las demas.
    /// </summary>
    private static string[] ThinLabels(string[] labels)
    {
        const int maxVisible = 8;
        // Eight labels or fewer are shown in full.
        if (labels.Length <= maxVisible)
        {
            return labels;
        }
        // Example: 24 labels give step 3, so indices 0, 3, …, 21 stay visible (8 labels); 13
        // labels give step 2 and keep 7.
        var step = (int)Math.Ceiling((double)labels.Length / maxVisible);
        // The first label is always kept; the rest become empty strings so the label count still
        // matches the data points.
        return labels.Select((l, i) => i % step == 0 ? l : "").ToArray();
    }

    /// <summary>
    /// Devuelve una decima de la potencia de 10 del orden de maxAbsValue (100, 1.000,
    /// 10.000, ...), o 1 cuando no hay valores positivos (no dividir por cero).
    /// </summary>
    private static double NiceRoundUnit(double maxAbsValue)
    {
        // Guards Log10, which returns negative infinity for 0, and also covers an empty window.
        if (maxAbsValue <= 0) return 1;
        // Example: 7,500 gives Log10 of about 3.88, floored to 3, so the magnitude is 1,000 and
        // the unit is 100.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(maxAbsValue)));
        return magnitude / 10;
    }

    private static double RoundToUnit(double value, double unit) =>
        unit <= 0 ? value : Math.Round(value / unit) * unit;

    private string Money(decimal value) =>
        $"{_currencySymbol} {CurrencyFormatting.ToCurrencyString(value, _currencyDecimalPlaces, false)}";

    public void Dispose() => PeriodState.Changed -= OnPeriodChanged;
}
