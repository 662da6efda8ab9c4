using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Shared;

public partial class PeriodPresetPicker : ComponentBase
{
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
