// Stand-in for the My Finances API server, which is not in these sources. It answers exactly the
// calls the client makes (auth, spaces, members, invitations, api/sync, attachment contents,
// version) with real work: users from users.json, HS256 JWTs, state in {Api:DataFolder}/state.json,
// mail written as files into {Api:MailFolder}, attachment contents in Infrastructure's DiskAttachmentStore.
using Lansanex.MyFinances.Core.Entities;

namespace Lansanex.MyFinances.Api.Stub;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new UtcDateTimeConverter()));
        builder.Services.AddSingleton<Store>();

        var app = builder.Build();
        app.Services.GetRequiredService<Store>();
        app.MapGet("api/version", (Store s) => Results.Ok(s.Versions));
        app.MapAuth();
        app.MapTenants();
        app.MapSync();
        app.Run();
    }

    public static IResult Err(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    public static readonly IResult Unauthorized = Err(401, "La sesión no es válida o venció.");

    /// <summary>Runs the work under the store's lock for the bearer's user and the space in the token.</summary>
    public static IResult Bearer(Store s, HttpContext http, Func<UserRecord, Guid?, IResult> work) =>
        s.Locked(() => s.Authenticate(http) is { } who ? work(who.User, who.TenantId) : Unauthorized);

    /// <summary>Null when the user is a member of the live space (an admin, if asked); else the error.</summary>
    public static IResult? Refuse(Store s, UserRecord user, Guid tenantId, bool admin = false) =>
        s.Member(user.Id, tenantId) switch
        {
            null => Err(403, "No sos miembro de este espacio."),
            { Role: not TenantRole.Admin } when admin => Err(403, "Solo un administrador puede hacer esto."),
            _ => null,
        };
}
