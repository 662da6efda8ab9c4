using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Services;

/// <summary>
/// One (account × source currency) balance, with the per-currency rate applied.
/// One account with multiple snapshots in different currencies produces one
/// line per currency. <see cref="Rate"/> is the multiplier used; <see cref="Converted"/>
/// is <c>Balance × Rate</c> when both exist, <c>null</c> when the rate is missing
/// from the table — the line is surfaced anyway so the caller knows what was
/// excluded rather than silently dropping it.
/// </summary>
public sealed record AvailableFundsLine(
    Account Account,
    Guid CurrencyId,
    decimal Balance,
    decimal? Rate,
    decimal? Converted);
