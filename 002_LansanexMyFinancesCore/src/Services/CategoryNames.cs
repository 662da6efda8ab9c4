/*
 * Builds a category's display name: its plain name, or its full ancestor path when another
 * non-deleted category shares that name, ignoring case.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Services;

public static class CategoryNames
{
    public const string PathSeparator = " › ";

    public static string DisplayName(Category category, IEnumerable<Category> all)
    {
        // Reuses the input when it is already a collection, so it is enumerated once.
        var list = all as IReadOnlyCollection<Category> ?? all.ToList();
        if (!list.Any(c => c.Id != category.Id && !c.IsDeleted &&
                           string.Equals(c.Name, category.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return category.Name;
        }
        return Path(category, list);
    }

    private static string Path(Category category, IReadOnlyCollection<Category> all)
    {
        // ToDictionary throws if two categories share an id.
        var byId = all.ToDictionary(c => c.Id);
        var names = new List<string> { category.Name };
        var seen = new HashSet<Guid> { category.Id };
        var pid = category.ParentCategoryId;
        // The seen set stops a cyclic parent chain, and an unknown parent id ends the walk, e.g.
        // Home › Food › Fruit.
        while (pid is Guid id && byId.TryGetValue(id, out var parent) && seen.Add(id))
        {
            names.Insert(0, parent.Name);
            pid = parent.ParentCategoryId;
        }
        return string.Join(PathSeparator, names);
    }
}
