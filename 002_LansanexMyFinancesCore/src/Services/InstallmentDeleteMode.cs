namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Defines delete behavior for installment entries.
/// </summary>
public enum InstallmentDeleteMode
{
    /// <summary>
    /// Deletes only the selected instalment entry.
    /// </summary>
    ThisOnly,
    /// <summary>
    /// Deletes the selected entry and every later one.
    /// </summary>
    ThisAndFuture,
    All
}
