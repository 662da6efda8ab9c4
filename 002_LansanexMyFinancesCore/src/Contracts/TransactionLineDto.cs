/*
 * Describes one line of a transaction as an immutable record, tied to its parent through
 * TransactionId; the using brings in EntryType from the entities namespace.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Contracts;

public sealed record TransactionLineDto(
    Guid Id,
    Guid TransactionId,
    Guid AccountId,
    Guid CurrencyId,
    decimal Amount,
    EntryType EntryType,
    Guid? CategoryId,
    string? Notes,
    decimal? SettledAmount,
    Guid TenantId,
    DateTime UpdatedAt,
    bool IsDeleted,
    DateTime? DeletedAt);
