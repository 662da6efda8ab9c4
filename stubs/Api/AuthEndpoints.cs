/*
 * Maps the api/auth routes onto the shared Store. Login and refresh run directly under
 * Store.Locked, while the other routes go through Bearer, which passes the token's user and space.
 * Each new session comes from Store.Issue and names a space only if the user is still a live
 * member of it, or the invited space once Join has added the membership. Join and reject act only
 * on invitations whose effective status is still pending. Join adds a membership only when none
 * exists yet.
 */
using System.Security.Cryptography;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using static Lansanex.MyFinances.Api.Stub.Program;

namespace Lansanex.MyFinances.Api.Stub;

public sealed record LoginBody(string? EmailOrUsername, string? Password);
public sealed record EmailBody(string? Email);

/// <summary>api/auth/*: sessions, profile, password and the invitations addressed to the user.</summary>
public static class AuthEndpoints
{
    public static void MapAuth(this WebApplication app)
    {
        var auth = app.MapGroup("api/auth");

        auth.MapPost("login", (LoginBody b, Store s) => s.Locked(() =>
            s.FindUser(b.EmailOrUsername) is { } u && Store.CheckPassword(u, b.Password)
                ? Results.Ok(s.Issue(u, LastSpace(s, u)))
                : Err(401, "Email o contraseña incorrectos.")));

        auth.MapPost("refresh", (RefreshRequest b, Store s) => s.Locked(() =>
        {
            // Each refresh token works once: it is removed here and a new one is issued.
            if (b.RefreshToken is null || !s.State.RefreshTokens.Remove(b.RefreshToken, out var r)
                || r.ExpiresAt <= DateTime.UtcNow || s.User(r.UserId) is not { } u)
                return Err(401, "La sesión venció. Ingresá de nuevo.");
            return Results.Ok(s.Issue(u, r.TenantId is Guid t && s.Member(u.Id, t) is not null ? t : null));
        }));

        auth.MapPost("switch-tenant", (SwitchTenantRequest b, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
            Refuse(s, u, b.TenantId) ?? Results.Ok(s.Issue(u, b.TenantId))));

        auth.MapPost("accept-invitation", (AcceptInvitationRequest b, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
            Join(s, u, s.State.Invitations.FirstOrDefault(i =>
                string.Equals(i.Token, b.Token?.Trim(), StringComparison.OrdinalIgnoreCase)))));

        auth.MapPost("accept-invitation-by-id", (AcceptInvitationByIdRequest b, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
            Join(s, u, s.PendingFor(u).FirstOrDefault(i => i.Id == b.InvitationId))));

        auth.MapPost("reject-invitation-by-id", (AcceptInvitationByIdRequest b, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
        {
            if (s.PendingFor(u).FirstOrDefault(i => i.Id == b.InvitationId) is not { } inv)
                return Err(404, "La invitación no existe o ya no es válida.");
            inv.Status = TenantInvitationStatus.Rejected;
            return Results.Ok();
        }));

        auth.MapGet("my-invitations", (HttpContext h, Store s) => Bearer(s, h, (u, _) =>
            Results.Ok(s.PendingFor(u).Select(i => new PendingInvitationDto(
                i.Id, s.Space(i.TenantId)!.Name, s.User(i.InvitedBy)?.DisplayName ?? "", i.Role, i.ExpiresAt)))));

        auth.MapGet("tenants/mine", (HttpContext h, Store s) => Bearer(s, h, (u, _) => Results.Ok(s.Memberships(u.Id))));

        auth.MapPatch("profile", (UpdateDisplayNameRequest b, HttpContext h, Store s) => Bearer(s, h, (u, tenant) =>
        {
            var name = b.DisplayName?.Trim() ?? "";
            if (name.Length is 0 or > 60) return Err(400, "El nombre no puede estar vacío ni superar 60 caracteres.");
            u.DisplayName = name;
            return Results.Ok(s.Issue(u, tenant is Guid t && s.Member(u.Id, t) is not null ? t : null));
        }));

        auth.MapPost("change-password", (ChangePasswordRequest b, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
        {
            if (!Store.CheckPassword(u, b.CurrentPassword)) return Err(400, "La contraseña actual no es correcta.");
            if (b.NewPassword is not { Length: >= 8 }) return Err(400, "La contraseña nueva debe tener al menos 8 caracteres.");
            Store.SetPassword(u, b.NewPassword);
            return Results.Ok();
        }));

        // Always 200, so the answer does not tell whether the e-mail is registered.
        auth.MapPost("forgot-password", (EmailBody b, Store s) => s.Locked(() =>
        {
            if (s.FindUser(b.Email) is { } u && u.Email.Equals(b.Email?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                var token = System.Buffers.Text.Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
                s.Mail(u.Email, "My Finances: restablecer la contraseña",
                    $"Hola {u.DisplayName}:\nPara elegir una contraseña nueva abrí este enlace:\nhttps://app.example/reset-password?token={token}\n");
            }
            return Results.Ok();
        }));
    }

    /// <summary>The space the user used last, else the first one; null while the user has none.</summary>
    private static Guid? LastSpace(Store s, UserRecord u) =>
        u.LastTenantId is Guid t && s.Member(u.Id, t) is not null ? t : s.Memberships(u.Id).FirstOrDefault()?.TenantId;

    private static IResult Join(Store s, UserRecord u, InvitationRecord? inv)
    {
        if (inv is null || inv.StatusAt(DateTime.UtcNow) != TenantInvitationStatus.Pending || s.Space(inv.TenantId) is not { DeletedAt: null })
            return Err(404, "La invitación no existe o ya no es válida.");
        if (inv.Email != "" && !inv.Email.Equals(u.Email, StringComparison.OrdinalIgnoreCase))
            return Err(403, "La invitación es para otro email.");
        if (s.Member(u.Id, inv.TenantId) is null)
            s.State.Members.Add(new MemberRecord(inv.TenantId, u.Id) { Role = inv.Role });
        inv.Status = TenantInvitationStatus.Accepted;
        return Results.Ok(s.Issue(u, inv.TenantId));
    }
}
