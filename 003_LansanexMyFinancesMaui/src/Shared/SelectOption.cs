namespace Lansanex.MyFinances.Maui.Shared;

/// <summary>
/// One row of <see cref="SearchableSelect{TValue}"/>: a value with its label, its depth and children in
/// tree mode, or a separator (group header); SubLabel, Icon, Color and IconColor decorate the row.
/// </summary>
public sealed record SelectOption<T>(
    T Value,
    string Label,
    int Depth = 0,
    bool HasChildren = false,
    bool IsSeparator = false,
    string? SubLabel = null,
    bool SeparatorIsPrimary = false,
    string? Icon = null,
    string? Color = null,
    string? IconColor = null);
