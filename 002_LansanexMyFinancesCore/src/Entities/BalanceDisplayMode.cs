namespace Lansanex.MyFinances.Core.Entities;

/// <summary>
/// Picks whether balances stay per currency or are summed into one converted total.
/// </summary>
public enum BalanceDisplayMode
{
    /// <summary>Each native currency shown separately.</summary>
    PerCurrency,

    /// <summary>All amounts summed using official BNA exchange rates.</summary>
    Converted
}
