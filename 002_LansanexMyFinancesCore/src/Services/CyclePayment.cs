/*
 * Groups a payment transaction with its source-side lines and card-side lines.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Services;

public sealed record CyclePayment(
    Transaction Transaction,
    IReadOnlyList<TransactionLine> SourceLines,
    IReadOnlyList<TransactionLine> CardLines);
