/*
 * An account, currency and amount that a payment draws from.
 */
namespace Lansanex.MyFinances.Core.Services;

public sealed record PaymentSource(Guid AccountId, Guid CurrencyId, decimal Amount);
