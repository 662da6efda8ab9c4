namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// Which side of the money a category belongs on.
/// </summary>
public enum CategoryGroup
{
    /// <summary>
    /// Values are implicit, so Income is 0 and Expense is 1.
    /// </summary>
    Income,
    Expense
}
