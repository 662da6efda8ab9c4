/*
 * Three request records: accept an invitation by its id, set a new display name, or change a
 * password.
 */
namespace Lansanex.MyFinances.Core.Contracts;

public sealed record AcceptInvitationByIdRequest(Guid InvitationId);
public sealed record UpdateDisplayNameRequest(string DisplayName);
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
