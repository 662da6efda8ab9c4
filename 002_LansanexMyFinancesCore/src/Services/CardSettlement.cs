/*
 * Immutable value pairing a currency id with a decimal amount.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Services;

public sealed record CardSettlement(Guid CurrencyId, decimal Amount);
