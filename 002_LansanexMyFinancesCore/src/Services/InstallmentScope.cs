namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Which installments of a plan an edit applies to.
/// </summary>
public enum InstallmentScope
{
    /// <summary>Just this one.</summary>
    ThisOnly,

    /// <summary>This one and everything after it.</summary>
    ThisAndFuture,

    /// <summary>All instances, from instance zero.</summary>
    All,

    /// <summary>None: the edit stays on this one and nothing is copied.</summary>
    None
}
