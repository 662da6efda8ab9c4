/*
 * Outcome of an authentication call: success, optional message, unconfirmed-email flag.
 */
namespace Lansanex.MyFinances.Maui.Services;

public sealed record LoginResult(bool Success, string? Error = null, bool EmailNotConfirmed = false);
