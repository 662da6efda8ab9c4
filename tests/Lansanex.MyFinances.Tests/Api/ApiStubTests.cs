using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using static Lansanex.MyFinances.Tests.Api.ApiHost;

namespace Lansanex.MyFinances.Tests.Api;

public sealed class ApiStubTests : IDisposable
{
    private readonly ApiHost _api = new();

    public void Dispose() => _api.Dispose();

    [Fact]
    public async Task Login_accepts_the_right_password_and_refuses_a_wrong_one()
    {
        var session = await _api.Login(Ana, AnaPassword);
        var claims = Claims(session.AccessToken);
        Assert.Equal(session.UserId.ToString(), claims.GetProperty("sub").GetString());
        Assert.Equal(Ana, claims.GetProperty("email").GetString());
        Assert.False(claims.TryGetProperty("tenantId", out _));

        var wrong = await _api.Send(HttpMethod.Post, "api/auth/login", null, new { emailOrUsername = Ana, password = "otra" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.NotNull((await wrong.Content.ReadFromJsonAsync<Dictionary<string, object>>())!["detail"]);
    }

    [Fact]
    public async Task Refresh_rotates_the_token_and_refuses_the_old_one()
    {
        var session = await _api.NewSpace();
        var renewed = await _api.Call<AuthResponse>(HttpMethod.Post, "api/auth/refresh", null, new RefreshRequest(session.RefreshToken));
        Assert.NotEqual(session.RefreshToken, renewed.RefreshToken);
        Assert.True(renewed.RefreshExpiresAt > DateTime.UtcNow.AddDays(1));
        Assert.Equal(session.TenantId, renewed.TenantId);

        var again = await _api.Send(HttpMethod.Post, "api/auth/refresh", null, new RefreshRequest(session.RefreshToken));
        Assert.Equal(HttpStatusCode.Unauthorized, again.StatusCode);
    }

    [Fact]
    public async Task A_new_space_answers_on_it_and_its_first_sync_brings_the_seeded_rows()
    {
        var session = await _api.NewSpace();
        Assert.Equal(session.TenantId.ToString(), Claims(session.AccessToken).GetProperty("tenantId").GetString());
        Assert.Equal(SeedIds.CurrencyArs, session.DefaultCurrencyId);

        var response = await _api.SendSync(session, null);
        var changes = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("changes");
        Assert.Equal(22, changes.EnumerateObject().Count(p => p.Value.ValueKind == JsonValueKind.Array));
        var first = JsonSerializer.Deserialize<SyncChanges>(changes.GetRawText(), JsonSerializerOptions.Web)!;
        Assert.Equal(["BRL", "BTC", "ETH", "EUR", "USDC", "USDT"], first.Currencies!.Select(c => c.Code).Order());
        Assert.Equal(17, first.Categories!.Count);
        Assert.All(first.Categories, c => Assert.Equal(session.TenantId, c.TenantId));
    }

    [Fact]
    public async Task Two_devices_share_rows_by_last_writer_wins_and_deletes_travel()
    {
        var a = await _api.NewSpace();
        var b = await _api.Login(Ana, AnaPassword);
        var cursorA = (await _api.Sync(a, null)).ServerTime;
        var cursorB = (await _api.Sync(b, null)).ServerTime;
        var id = Guid.NewGuid();
        var t = DateTime.UtcNow;

        cursorA = (await _api.Sync(a, cursorA, new SyncChanges(Payees: [Payee(id, a, "Super", t)]))).ServerTime;
        var pulled = await _api.Sync(b, cursorB);
        Assert.Equal("Super", Assert.Single(pulled.Changes.Payees!).DisplayName);
        Assert.Empty(pulled.Changes.Currencies!);

        var stale = await _api.Sync(a, cursorA, new SyncChanges(Payees: [Payee(id, a, "Viejo", t.AddMinutes(-1))]));
        Assert.Equal("Super", Assert.Single(stale.Changes.Payees!).DisplayName);

        await _api.Sync(a, stale.ServerTime, new SyncChanges(Payees: [Payee(id, a, "Super", t.AddMinutes(1), deleted: true)]));
        Assert.True(Assert.Single((await _api.Sync(b, pulled.ServerTime)).Changes.Payees!).IsDeleted);
    }

    [Fact]
    public async Task A_code_invitation_joins_a_second_user_who_then_sees_the_rows()
    {
        var ana = await _api.NewSpace();
        var space = ana.TenantId!.Value;
        await _api.Sync(ana, null, new SyncChanges(Payees: [Payee(Guid.NewGuid(), ana, "Farmacia", DateTime.UtcNow)]));
        var code = await _api.Call<GeneratedCodeResponse>(HttpMethod.Post, $"api/tenants/{space}/invitations/code", ana,
            new GenerateCodeRequest(TenantRole.Member, 7));

        var bruno = await _api.Login(Bruno, BrunoPassword);
        Assert.Null(bruno.TenantId);
        bruno = await _api.Call<AuthResponse>(HttpMethod.Post, "api/auth/accept-invitation", bruno, new AcceptInvitationRequest(code.Code));

        Assert.Equal(space, bruno.TenantId);
        Assert.Contains((await _api.Sync(bruno, null)).Changes.Payees!, p => p.DisplayName == "Farmacia");
        var members = await _api.Call<List<TenantMemberDto>>(HttpMethod.Get, $"api/tenants/{space}/members", ana);
        Assert.Equal([TenantRole.Admin, TenantRole.Member], members.Select(m => m.Role).Order());
        var used = await _api.Send(HttpMethod.Post, "api/auth/accept-invitation", bruno, new AcceptInvitationRequest(code.Code));
        Assert.Equal(HttpStatusCode.NotFound, used.StatusCode);
    }

    [Fact]
    public async Task A_deleted_space_is_listed_with_its_days_left_and_can_be_reactivated()
    {
        var ana = await _api.NewSpace();
        var space = ana.TenantId!.Value;
        (await _api.Send(HttpMethod.Delete, $"api/tenants/{space}", ana)).EnsureSuccessStatusCode();

        var deleted = Assert.Single(await _api.Call<List<DeletedTenantDto>>(HttpMethod.Get, "api/tenants/deleted", ana));
        Assert.Equal((space, 30, TenantRole.Admin), (deleted.TenantId, deleted.DaysRemaining, deleted.Role));
        Assert.Empty(await _api.Call<List<MembershipInfo>>(HttpMethod.Get, "api/auth/tenants/mine", ana));
        Assert.Equal(HttpStatusCode.Forbidden, (await _api.SendSync(ana, null)).StatusCode);

        var back = await _api.Call<AuthResponse>(HttpMethod.Post, $"api/tenants/{space}/reactivate", ana, new { });
        Assert.Equal(space, back.TenantId);
        Assert.Empty(await _api.Call<List<DeletedTenantDto>>(HttpMethod.Get, "api/tenants/deleted", back));
    }

    [Fact]
    public async Task Attachment_content_put_then_get_returns_the_same_bytes()
    {
        var ana = await _api.NewSpace();
        var bytes = "%PDF-1.4 recibo"u8.ToArray();
        var (attachmentId, fileId, t) = (Guid.NewGuid(), Guid.NewGuid(), DateTime.UtcNow);
        var file = new AttachmentFileDto(fileId, attachmentId, 1, "recibo.pdf", AttachmentRules.Pdf, bytes.Length,
            Convert.ToHexStringLower(SHA256.HashData(bytes)), null, ana.TenantId!.Value, t, false, null);
        var cursor = (await _api.Sync(ana, null, new SyncChanges(
            Attachments: [new AttachmentDto(attachmentId, null, null, t, ana.UserId, ana.TenantId.Value, t, false, null)],
            AttachmentFiles: [file]))).ServerTime;

        Assert.Equal(HttpStatusCode.NotFound, (await Get(fileId)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Put(fileId)).StatusCode);
        var got = await Get(fileId);
        Assert.Equal(bytes, await got.Content.ReadAsByteArrayAsync());
        Assert.Equal(AttachmentRules.Pdf, got.Content.Headers.ContentType!.MediaType);

        var row = Assert.Single((await _api.Sync(ana, cursor)).Changes.AttachmentFiles!);
        Assert.NotNull(row.UploadedAt);
        Assert.True(row.UpdatedAt > t);
        Assert.Equal(HttpStatusCode.NotFound, (await Put(Guid.NewGuid())).StatusCode);

        Task<HttpResponseMessage> Get(Guid id) => _api.Send(HttpMethod.Get, $"api/attachment-files/{id}/content", ana);
        Task<HttpResponseMessage> Put(Guid id)
        {
            var request = new HttpRequestMessage(HttpMethod.Put, $"api/attachment-files/{id}/content") { Content = new ByteArrayContent(bytes) };
            request.Content.Headers.ContentType = new(AttachmentRules.Pdf);
            request.Headers.Authorization = new("Bearer", ana.AccessToken);
            return _api.Client.SendAsync(request);
        }
    }

    [Fact]
    public async Task Switching_to_a_space_of_which_one_is_not_a_member_is_refused()
    {
        var ana = await _api.NewSpace();
        var bruno = await _api.Login(Bruno, BrunoPassword);
        var response = await _api.Send(HttpMethod.Post, "api/auth/switch-tenant", bruno, new SwitchTenantRequest(ana.TenantId!.Value));
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task Profile_and_password_changes_take_effect()
    {
        var ana = await _api.Login(Ana, AnaPassword);
        var renamed = await _api.Call<AuthResponse>(HttpMethod.Patch, "api/auth/profile", ana, new UpdateDisplayNameRequest("Ana María"));
        Assert.Equal("Ana María", Claims(renamed.AccessToken).GetProperty("displayName").GetString());

        var wrong = await _api.Send(HttpMethod.Post, "api/auth/change-password", ana, new ChangePasswordRequest("otra", "nueva1234"));
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        (await _api.Send(HttpMethod.Post, "api/auth/change-password", ana, new ChangePasswordRequest(AnaPassword, "nueva1234"))).EnsureSuccessStatusCode();
        Assert.Equal("Ana María", (await _api.Login(Ana, "nueva1234")).DisplayName);
    }

    [Fact]
    public async Task Forgot_password_always_answers_ok_and_mails_only_known_addresses()
    {
        foreach (var email in new[] { Ana, "nadie@example.com" })
            (await _api.Send(HttpMethod.Post, "api/auth/forgot-password", null, new { email })).EnsureSuccessStatusCode();
        var mail = Assert.Single(Directory.GetFiles(Path.Combine(_api.Folder, "mail")));
        Assert.Contains($"To: {Ana}", File.ReadAllText(mail));
    }

    [Fact]
    public async Task A_restart_keeps_users_spaces_rows_and_sessions()
    {
        var folder = Directory.CreateTempSubdirectory("mf-api-").FullName;
        try
        {
            AuthResponse ana;
            using (var first = new ApiHost(folder))
            {
                ana = await first.NewSpace();
                await first.Sync(ana, null, new SyncChanges(Payees: [Payee(Guid.NewGuid(), ana, "Kiosco", DateTime.UtcNow)]));
            }
            using var second = new ApiHost(folder);
            Assert.Contains((await second.Sync(ana, null)).Changes.Payees!, p => p.DisplayName == "Kiosco");
            Assert.Equal(ana.TenantId, (await second.Login(Ana, AnaPassword)).TenantId);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
