namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Display order for movement screens: date first, newest on top, and
/// creation timestamp as the tie-break for everything landing on the same
/// date. Date alone is not a strict total order — the sort must decide
/// same-day rows deterministically.
/// </summary>
public static class ListingOrder
{
    /// <summary>
    /// Stable sort: rows with equal date and creation time keep their source order.
    /// </summary>
    public static IOrderedEnumerable<T> OrderForListing<T>(
        this IEnumerable<T> source, Func<T, DateTime> date, Func<T, DateTime> createdAt)
        => source.OrderByDescending(date).ThenByDescending(createdAt);
}
