namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// How much a user can do with an account <c>[Sharing]</c>. Ordered, so
/// "does this level cover this rule" is a single comparison.
/// </summary>
public enum AccountAccessLevel
{
    /// <summary>
    /// Numbering starts at 1, so a default of 0 matches no level.
    /// </summary>
    ReadOnly = 1,
    TransferIn = 2,
    Contributor = 3,
    Editor = 4,
    Owner = 5,
}
