namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// Result of converting an account balance into the budget currency.
/// Partial conversion is allowed: <see cref="SkippedCurrencies"/> reports how
/// many of the account's currencies could not be reached via the rate table.
/// </summary>
public sealed record AccountConvertedBalance(decimal Total, int SkippedCurrencies);
