/*
 * Stores tags as one comma-separated string. Parse splits it into distinct trimmed tags, Join and
 * Normalize rebuild the canonical string, and Collect merges many fields into one sorted list.
 * Tags that differ only in case or accents count as equal.
 */
using System.Globalization;

namespace Lansanex.MyFinances.Core.Services;

public static class TagList
{
    public const string Separator = ", ";

    public const int MaxLength = 500;

    public static readonly IEqualityComparer<string> Comparer = new TagComparer();

    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;
    private const CompareOptions TagOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    public static IReadOnlyList<string> Parse(string? tags)
    {
        return string.IsNullOrWhiteSpace(tags)
            ? Array.Empty<string>()
            : tags
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(Comparer)
                .ToList();
    }

    public static string? Join(IEnumerable<string> tags)
    {
        // Re-parsing the combined text drops blanks and duplicates while keeping the first
        // spelling, so ["Café", " cafe ,Food"] becomes "Café, Food".
        var normalized = string.Join(Separator, Parse(string.Join(',', tags.Where(t => t is not null))));
        // An empty result returns null, not an empty string.
        if (normalized.Length == 0)
            return null;
        if (normalized.Length > MaxLength)
            throw new InvalidOperationException($"Los tags no pueden superar los {MaxLength} caracteres.");
        return normalized;
    }

    /// <summary>
    /// A null input is filtered out inside Join, so it yields null.
    /// </summary>
    public static string? Normalize(string? tags) => Join([tags!]);

    public static bool Contains(string? tags, string tag) => Parse(tags).Contains(tag.Trim(), Comparer);

    public static IReadOnlyList<string> Collect(IEnumerable<string?> tagFields)
    {
        // Sorting uses the same case- and accent-insensitive options as deduplication.
        var comparer = StringComparer.Create(CultureInfo.InvariantCulture, TagOptions);
        return tagFields
            .SelectMany(Parse)
            .Distinct(Comparer)
            .Order(comparer)
            .ToList();
    }

    private sealed class TagComparer : IEqualityComparer<string>
    {
        public bool Equals(string? x, string? y)
        {
            // Two nulls match through x == y.
            return x != null && y != null && Compare.Compare(x, y, TagOptions) == 0 || x == y;
        }

        public int GetHashCode(string obj)
        {
            // Hashing uses the same options as Equals, so equal tags get equal hashes.
            return Compare.GetHashCode(obj, TagOptions);
        }
    }
}
