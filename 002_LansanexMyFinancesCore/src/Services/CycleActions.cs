/*
 * Five boolean flags telling which cycle operations are allowed.
 */
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Core.Services;

public sealed record CycleActions(bool CanClose, bool CanDelete, bool CanPay, bool CanReopen, bool CanUndoPay);
