using Microsoft.AspNetCore.Components;

namespace Lansanex.MyFinances.Maui.Shared;

/// <summary>A toggle chip of <see cref="EntityFilterBar"/>: its label, how many rows it concerns, and its state.</summary>
public sealed class EntityFilterOption
{
    public string Label { get; init; } = string.Empty;
    public int Count { get; init; }
    public bool IsActive { get; init; }
    public EventCallback<bool> OnChanged { get; init; }
}
