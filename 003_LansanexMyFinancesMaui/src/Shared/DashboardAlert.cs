using MudBlazor;
using Color = MudBlazor.Color;

namespace Lansanex.MyFinances.Maui.Shared;

/// <summary>One alert entry displayed in the dashboard alert panel.</summary>
public sealed record DashboardAlert(
    Severity Severity,
    string Icon,
    string Text,
    string Href)
{
    /// <summary>Ordinal by severity: Error = 0, Warning = 1, anything else = 2.</summary>
    public int Rank => Severity switch
    {
        Severity.Error   => 0,
        Severity.Warning => 1,
        _                => 2,
    };

    /// <summary>
    /// Maps severity to the icon colour; Success gets its own colour but ranks with Info at 2, so
    /// only Error and Warning sort ahead.
    /// </summary>
    public Color Color => Severity switch
    {
        Severity.Error   => Color.Error,
        Severity.Warning => Color.Warning,
        Severity.Success => Color.Success,
        _                => Color.Info,
    };
}
