using Lansanex.MyFinances.Core.Services;

namespace Lansanex.MyFinances.Maui.Services;

/// <summary>
/// Período de los reportes (mes ancla + rango + alcance de cuentas) compartido entre las
/// pantallas hermanas de Reportes (Resumen, Egresos, Ingresos, Ahorros), que son pantallas
/// separadas navegables. Cambiar el mes ancla, el rango o el alcance notifica por
/// <see cref="Changed"/>.
/// </summary>
public sealed class ReportsPeriodState
{
    /// <summary>
    /// Anchored at day 1 of the month current when the instance is created, for example the 1st of
    /// the month for any date within it.
    /// </summary>
    private DateTime _anchorMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    private DateTime? _rangeFrom;

    private DateTime? _rangeTo;

    public DateTime AnchorMonth
    {
        get => _anchorMonth;
        set
        {
            // Equal assignments are ignored, so re-setting the same value raises no Changed event
            // and sibling screens do not reload.
            if (_anchorMonth == value)
            {
                return;
            }
            _anchorMonth = value;
            Changed?.Invoke();
        }
    }

    public DateTime? RangeFrom
    {
        get => _rangeFrom;
        set
        {
            if (_rangeFrom == value)
            {
                return;
            }
            _rangeFrom = value;
            Changed?.Invoke();
        }
    }

    public DateTime? RangeTo
    {
        get => _rangeTo;
        set
        {
            if (_rangeTo == value)
            {
                return;
            }
            _rangeTo = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Unlike the other period values, setting this raises no Changed event.
    /// </summary>
    public string? RangePreset { get; set; }

    private ReportAccountScope _accountScope;

    /// <summary>
    /// Alcance de cuenta, global a los reportes y sincronizado entre pantallas hermanas.
    /// </summary>
    public ReportAccountScope AccountScope
    {
        get => _accountScope;
        set
        {
            if (_accountScope == value)
            {
                return;
            }
            _accountScope = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// <c>true</c> = se agrupa por categoría padre; <c>false</c> = granular. Estado a nivel
    /// reportes (no de cada página): sigue activo al cambiar entre las pestañas.
    /// </summary>
    public bool GroupByRootCategory { get; set; }

    /// <summary>
    /// Handlers run synchronously on the thread doing the set. Subscribers must unsubscribe,
    /// because the state outlives the pages.
    /// </summary>
    public event Action? Changed;
}
