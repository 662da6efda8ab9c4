using Microsoft.AspNetCore.Components;

namespace Lansanex.MyFinances.Maui.Shared;

/// <summary>A toggle chip of <see cref="EntityFilterBar"/>: its label, how many rows it concerns, and its state.</summary>
public sealed class EntityFilterOption
{
    public string Label { get; init; } = string.Empty;
    public int Count { get; init; }
    public bool IsActive { get; init; }
    public EventCallback<bool> OnChanged { get; init; }

    /// <summary>
    /// A chip per value the rows hold (<paramref name="keys"/>) or <paramref name="chosen"/> already has, ordered by label,
    /// counting the rows that hold it; toggling it adds the value to <paramref name="chosen"/> or removes it.
    /// </summary>
    public static IEnumerable<EntityFilterOption> ForSet<TRow, T>(object receiver, IEnumerable<TRow> rows,
        Func<TRow, IEnumerable<T>> keys, HashSet<T> chosen, Func<T, string> label)
    {
        var list = rows.ToList();
        return list.SelectMany(keys).Concat(chosen).Distinct().OrderBy(label).Select(v => new EntityFilterOption
        {
            Label = label(v),
            Count = list.Count(r => keys(r).Contains(v)),
            IsActive = chosen.Contains(v),
            OnChanged = EventCallback.Factory.Create<bool>(receiver, on => { if (on) chosen.Add(v); else chosen.Remove(v); }),
        }).ToList();
    }

    /// <summary>An empty <paramref name="chosen"/> lets every row through; otherwise a row passes when one of its values is chosen.</summary>
    public static bool Passes<T>(HashSet<T> chosen, IEnumerable<T> keys) => chosen.Count == 0 || keys.Any(chosen.Contains);
}
