using System.Security.Cryptography;
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using static Lansanex.MyFinances.Api.Stub.Program;

namespace Lansanex.MyFinances.Api.Stub;

/// <summary>Spaces (tenants): creation with seeding, members, invitations, rename, soft delete and reactivation.</summary>
public static class TenantEndpoints
{
    public static void MapTenants(this WebApplication app)
    {
        app.MapPost("api/tenants", async (CreateTenantRequest b, HttpContext h, Store s) =>
        {
            if (s.Locked(() => s.Authenticate(h)) is not { } who) return Unauthorized;
            var name = b.Name?.Trim() ?? "";
            if (name.Length is 0 or > 60) return Err(400, "El nombre del espacio no puede estar vacío ni superar 60 caracteres.");
            var id = Guid.NewGuid();
            var seeded = await TenantSeeder.SeedAsync(id, s.Json);
            return s.Locked(() =>
            {
                var stamp = s.NextStamp();
                s.State.Spaces.Add(new SpaceRecord { Id = id, Name = name, DefaultCurrencyId = SeedIds.CurrencyArs });
                s.State.Members.Add(new MemberRecord(id, who.User.Id) { Role = TenantRole.Admin });
                foreach (var (set, row) in seeded) s.Table(id, set)[(Guid)row["id"]!] = new SyncRow(row, stamp);
                return Results.Ok(s.Issue(who.User, id));
            });
        });

        app.MapGet("api/tenant/users", (HttpContext h, Store s) => Bearer(s, h, (u, tenant) =>
            tenant is not Guid t ? Err(403, "No hay un espacio activo.") : Refuse(s, u, t) ?? Results.Ok(
                s.State.Members.Where(m => m.TenantId == t).Select(m => s.User(m.UserId)!)
                    .Select(x => new { x.Id, x.DisplayName, x.Email }))));

        app.MapGet("api/tenants/deleted", (HttpContext h, Store s) => Bearer(s, h, (u, _) => Results.Ok(
            s.State.Members.Where(m => m.UserId == u.Id).Select(m => (m, sp: s.Space(m.TenantId)!))
                .Where(x => x.sp.DeletedAt is not null)
                .Select(x => new DeletedTenantDto(x.sp.Id, x.sp.Name, x.sp.DeletedAt!.Value, DaysRemaining(x.sp), x.m.Role)))));

        var one = app.MapGroup("api/tenants/{tenantId:guid}");

        one.MapGet("members", (Guid tenantId, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
            Refuse(s, u, tenantId) ?? Results.Ok(s.State.Members.Where(m => m.TenantId == tenantId)
                .Select(m => (m, x: s.User(m.UserId)!)).Select(p => new TenantMemberDto(p.x.Id, p.x.DisplayName, p.x.Email, p.m.Role)))));

        one.MapPatch("members/{userId:guid}/role", (Guid tenantId, Guid userId, UpdateMemberRoleRequest b, HttpContext h, Store s) =>
            Bearer(s, h, (u, _) =>
            {
                if (Refuse(s, u, tenantId, admin: true) is { } refused) return refused;
                if (!Enum.IsDefined(b.Role)) return Err(400, "Rol inválido.");
                if (s.Member(userId, tenantId) is not { } m) return Err(404, "Esa persona no es miembro del espacio.");
                if (b.Role != TenantRole.Admin && LastAdmin(s, m)) return Err(400, LastAdminText);
                m.Role = b.Role;
                return Results.Ok();
            }));

        // "self" is matched before the Guid route: the {userId:guid} constraint never matches it.
        one.MapDelete("members/self", (Guid tenantId, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
            Refuse(s, u, tenantId) ?? Remove(s, s.Member(u.Id, tenantId)!)));

        one.MapDelete("members/{userId:guid}", (Guid tenantId, Guid userId, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
            Refuse(s, u, tenantId, admin: true)
            ?? (s.Member(userId, tenantId) is { } m ? Remove(s, m) : Err(404, "Esa persona no es miembro del espacio."))));

        one.MapPost("invitations/email", (Guid tenantId, InviteByEmailRequest b, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
        {
            if (Refuse(s, u, tenantId, admin: true) is { } refused) return refused;
            var email = b.Email?.Trim() ?? "";
            if (!email.Contains('@') || email.Length > 200) return Err(400, "El email no es válido.");
            var inv = NewInvitation(s, u, tenantId, b.Role, TimeSpan.FromDays(7),
                System.Buffers.Text.Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24)));
            inv.Email = email;
            var space = s.Space(tenantId)!.Name;
            s.Mail(email, $"My Finances: invitación a \"{space}\"",
                $"{u.DisplayName} te invitó al espacio \"{space}\".\nAbrí este enlace, o pegalo en \"Unirme a un espacio\":\nhttps://app.example/join?token={inv.Token}\n");
            return Results.Ok();
        }));

        one.MapPost("invitations/code", (Guid tenantId, GenerateCodeRequest b, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
        {
            if (Refuse(s, u, tenantId, admin: true) is { } refused) return refused;
            if (b.ExpiresInDays is <= 0 or > 365) return Err(400, "La vigencia debe ser de 1 a 365 días.");
            var code = new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8));
            var inv = NewInvitation(s, u, tenantId, b.Role, b.ExpiresInDays is int d ? TimeSpan.FromDays(d) : null, code);
            inv.Name = b.Name?.Trim() ?? "";
            return Results.Ok(new GeneratedCodeResponse(inv.Id, code));
        }));

        one.MapGet("invitations", (Guid tenantId, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
            Refuse(s, u, tenantId, admin: true) ?? Results.Ok(s.State.Invitations.Where(i => i.TenantId == tenantId)
                .OrderByDescending(i => i.CreatedAt)
                .Select(i => new TenantInvitationDto(i.Id, i.Email, i.Name, i.Role, i.StatusAt(DateTime.UtcNow), i.CreatedAt, i.ExpiresAt)))));

        one.MapDelete("invitations/{invId:guid}", (Guid tenantId, Guid invId, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
        {
            if (Refuse(s, u, tenantId, admin: true) is { } refused) return refused;
            if (s.State.Invitations.FirstOrDefault(i => i.Id == invId && i.TenantId == tenantId) is not { } inv)
                return Err(404, "La invitación no existe.");
            if (inv.Status == TenantInvitationStatus.Pending) inv.Status = TenantInvitationStatus.Revoked;
            return Results.Ok();
        }));

        one.MapPatch("name", (Guid tenantId, RenameTenantRequest b, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
        {
            if (Refuse(s, u, tenantId, admin: true) is { } refused) return refused;
            var name = b.Name?.Trim() ?? "";
            if (name.Length is 0 or > 60) return Err(400, "El nombre del espacio no puede estar vacío ni superar 60 caracteres.");
            s.Space(tenantId)!.Name = name;
            return Results.Ok();
        }));

        one.MapDelete("", (Guid tenantId, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
        {
            if (Refuse(s, u, tenantId, admin: true) is { } refused) return refused;
            s.Space(tenantId)!.DeletedAt = DateTime.UtcNow;
            return Results.Ok();
        }));

        one.MapPost("reactivate", (Guid tenantId, HttpContext h, Store s) => Bearer(s, h, (u, _) =>
        {
            var m = s.State.Members.FirstOrDefault(x => x.TenantId == tenantId && x.UserId == u.Id);
            if (s.Space(tenantId) is not { DeletedAt: not null } space || m is null) return Err(404, "El espacio no está eliminado.");
            if (m.Role != TenantRole.Admin) return Err(403, "Solo un administrador puede hacer esto.");
            if (DaysRemaining(space) == 0) return Err(400, "El plazo para reactivar el espacio venció.");
            space.DeletedAt = null;
            return Results.Ok(s.Issue(u, tenantId));
        }));
    }

    private const string LastAdminText = "El espacio necesita al menos un administrador.";

    private static int DaysRemaining(SpaceRecord space) =>
        Math.Max(0, (int)Math.Ceiling((space.DeletedAt!.Value.AddDays(Store.GraceDays) - DateTime.UtcNow).TotalDays));

    private static bool LastAdmin(Store s, MemberRecord m) =>
        m.Role == TenantRole.Admin && s.State.Members.Count(x => x.TenantId == m.TenantId && x.Role == TenantRole.Admin) == 1;

    private static IResult Remove(Store s, MemberRecord m)
    {
        if (LastAdmin(s, m)) return Err(400, LastAdminText);
        s.State.Members.Remove(m);
        return Results.Ok();
    }

    private static InvitationRecord NewInvitation(Store s, UserRecord by, Guid tenantId, TenantRole role, TimeSpan? valid, string token)
    {
        var now = DateTime.UtcNow;
        var inv = new InvitationRecord
        {
            Id = Guid.NewGuid(), TenantId = tenantId, InvitedBy = by.Id, Token = token,
            Role = Enum.IsDefined(role) ? role : TenantRole.Member, Status = TenantInvitationStatus.Pending,
            CreatedAt = now, ExpiresAt = now + valid,
        };
        s.State.Invitations.Add(inv);
        return inv;
    }
}
