using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Shared;

public partial class PeriodPresetPicker : ComponentBase
{
    /// <summary>
    /// The presets of the Compras and Movimientos lists. The rolling ones end today, or stay open
    /// with the "Futuras" toggle on (see <see cref="UsesFutureToggle"/> and <see cref="ListRange"/>).
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Label)> ListPresets =
    [
        ("monthCurrent", "Este mes"),
        ("monthPrev", "Mes anterior"),
        ("rolling1", "Último mes"),
        ("rolling3", "Últimos 3 meses"),
        ("yearCurrent", "Este año"),
        ("all", "Todo")
    ];

    public static bool UsesFutureToggle(string? presetId)
        => presetId == "rolling1" || presetId == "rolling3";

    /// <summary>
    /// The from/to dates a list preset stands for today; "all" has no bounds.
    /// </summary>
    public static (DateTime? From, DateTime? To) ListRange(string presetId, bool includeFuture)
    {
        var today = DateTime.Today;
        var month = new DateTime(today.Year, today.Month, 1);
        return presetId switch
        {
            // The first of the month plus one month minus one day is the month's last day.
            // Example: 1 Mar becomes 31 Mar.
            "monthCurrent" => (month, month.AddMonths(1).AddDays(-1)),
            "monthPrev" => (month.AddMonths(-1), month.AddDays(-1)),
            // AddMonths clamps to the month's last day, so on 31 March this starts on 28 or 29
            // February. With future rows included, the range has no upper bound.
            "rolling1" => (today.AddMonths(-1), includeFuture ? null : today),
            "rolling3" => (today.AddMonths(-3), includeFuture ? null : today),
            "yearCurrent" => (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31)),
            _ => (null, null)
        };
    }

    /// <summary>
    /// Only local view state; parents never see or control it.
    /// </summary>
    private bool _open;

    [Parameter] public string? ActivePreset { get; set; }
    [Parameter, EditorRequired] public IReadOnlyList<(string Id, string Label)> Options { get; set; } = Array.Empty<(string, string)>();
    [Parameter] public string CustomLabel { get; set; } = "Personalizado";
    [Parameter] public EventCallback<string> OnSelect { get; set; }
    [Parameter] public bool ShowFuture { get; set; }
    [Parameter] public bool IncludeFuture { get; set; }
    [Parameter] public EventCallback<bool> IncludeFutureChanged { get; set; }
    [Parameter] public string? ExtraOptionLabel { get; set; }
    [Parameter] public EventCallback OnExtraOption { get; set; }

    /// <summary>
    /// FirstOrDefault on value tuples returns (null, null) when no Id matches, so Label is null and
    /// the fallback shows CustomLabel; a null ActivePreset also matches no option.
    /// </summary>
    private string? CurrentLabel =>
        Options.FirstOrDefault(o => o.Id == ActivePreset).Label ?? CustomLabel;

    private void ToggleOpen() => _open = !_open;

    private async Task SelectAsync(string presetId)
    {
        // Closing before awaiting the parent means the list stays closed even if the callback
        // rerenders or throws.
        _open = false;
        await OnSelect.InvokeAsync(presetId);
    }

    private async Task ExtraOptionAsync()
    {
        _open = false;
        await OnExtraOption.InvokeAsync();
    }
}
