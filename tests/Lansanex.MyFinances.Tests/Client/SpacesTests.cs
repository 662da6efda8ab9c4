/*
 * Drives spaces, members, invitations and profile changes through the client's AuthService and
 * TenantApiService against an in-process ApiHost. Most tests sign Ana in on one Device and Bruno
 * on a second one. Ana's side then issues codes, invitations, role changes, renames and deletions
 * through TenantApiService, while Bruno's AuthService accepts them and switches between spaces.
 * The tenant id and name carried by each session are checked after every step. The last test
 * renders NoSpacePage with bUnit over an HTTP handler that answers every request with an HTML
 * page. It checks that a failed invitation lookup neither crashes the renderer nor removes the
 * page's options.
 */
using System.Net;
using System.Net.Http.Json;
using Bunit;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Maui.Pages.Auth;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Tests.Api;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using static Lansanex.MyFinances.Tests.Api.ApiHost;

namespace Lansanex.MyFinances.Tests.Client;

/// <summary>Spaces, members and invitations through the client's AuthService and TenantApiService.</summary>
[Collection(nameof(Device))]
public sealed class SpacesTests
{
    /// <summary>
    /// The service gets its own ApiClient on the same test host, and it uses the given device's
    /// AuthService for that device's session.
    /// </summary>
    private static TenantApiService Tenants(ApiHost api, Device device) => new(new ApiClient(api.Client), device.Auth);

    /// <summary>A second device, signed in as Bruno (who has no space yet).</summary>
    private static async Task<Device> Bruno(ApiHost api)
    {
        // Device.SignedIn first signs Ana in on a new space. The Bruno login then replaces that
        // session on the same device, and Bruno belongs to no space yet, so TenantId is null.
        var device = await Device.SignedIn(api);
        Assert.True((await device.Auth.LoginAsync(ApiHost.Bruno, BrunoPassword)).Success);
        Assert.Null(device.Auth.TenantId);
        return device;
    }

    [Fact]
    public async Task A_code_brings_Bruno_in_Ana_makes_him_admin_renames_the_space_and_he_switches_between_spaces()
    {
        using var api = new ApiHost();
        using var ana = await Device.SignedIn(api);
        using var bruno = await Bruno(api);
        var anaSpaces = Tenants(api, ana);
        // Bruno's own space, created as CreateSpacePage does.
        var created = await new ApiClient(api.Client).PostAuthenticatedAsync("api/tenants", new { Name = "Casa Bruno" },
            (await bruno.Auth.GetValidAccessTokenAsync())!);
        await bruno.Auth.ApplyAuthResponseAsync((await created.Content.ReadFromJsonAsync<AuthResponse>())!);
        // Bruno's own tenant id is kept here because accepting the code below moves his session to
        // Ana's space.
        var own = bruno.TenantId;

        var code = await anaSpaces.GenerateCodeAsync(ana.TenantId, TenantRole.Member);
        Assert.True((await bruno.Auth.AcceptInvitationAsync(code!.Code)).Success);
        Assert.Equal(ana.TenantId, bruno.TenantId);
        var member = Assert.Single(await anaSpaces.GetMembersAsync(ana.TenantId), m => m.Email == ApiHost.Bruno);
        Assert.Equal(TenantRole.Member, member.Role);
        // A result of (true, null) means the call succeeded with no error message.
        Assert.Equal((true, null), await anaSpaces.UpdateMemberRoleAsync(ana.TenantId, member.Id, TenantRole.Admin));
        Assert.Equal((true, null), await anaSpaces.RenameTenantAsync(ana.TenantId, "Hogar"));

        await bruno.Auth.SwitchTenantAsync(own);
        Assert.Equal((own, "Casa Bruno"), (bruno.TenantId, bruno.Auth.TenantName));
        var mine = await bruno.Auth.GetMyTenantsAsync();
        // Order() sorts the pairs by name, so the check does not depend on the order the server
        // lists them in. Bruno is Admin of his own space and of Ana's after the promotion.
        Assert.Equal([("Casa Bruno", TenantRole.Admin), ("Hogar", TenantRole.Admin)],
            mine.Select(m => (m.TenantName, m.Role)).Order());
        await bruno.Auth.SwitchTenantAsync(ana.TenantId);
        // Switching back shows the new name, "Hogar", so the switch reads the name from the server
        // rather than from a cached copy.
        Assert.Equal((ana.TenantId, "Hogar"), (bruno.TenantId, bruno.Auth.TenantName));
    }

    [Fact]
    public async Task An_email_invitation_is_accepted_and_a_deleted_space_is_reactivated()
    {
        using var api = new ApiHost();
        using var ana = await Device.SignedIn(api);
        using var bruno = await Bruno(api);
        var anaSpaces = Tenants(api, ana);

        Assert.Equal((true, null), await anaSpaces.InviteByEmailAsync(ana.TenantId, ApiHost.Bruno, TenantRole.Member));
        var invitation = Assert.Single(await bruno.Auth.GetMyInvitationsAsync());
        Assert.True((await bruno.Auth.AcceptInvitationByIdAsync(invitation.Id)).Success);
        Assert.Equal(ana.TenantId, bruno.TenantId);

        // Once deleted, the space is listed among Ana's deleted spaces with her Admin role, and it
        // can be reactivated from there.
        Assert.Equal((true, null), await anaSpaces.DeleteTenantAsync(ana.TenantId));
        var deleted = Assert.Single(await anaSpaces.GetDeletedTenantsAsync());
        Assert.Equal((ana.TenantId, TenantRole.Admin), (deleted.TenantId, deleted.Role));
        var (session, error) = await anaSpaces.ReactivateTenantAsync(deleted.TenantId);
        Assert.Null(error);
        // Reactivation returns a new session, and it has to be applied before Ana's device can act
        // in the space again.
        await ana.Auth.ApplyAuthResponseAsync(session!);
        Assert.Empty(await anaSpaces.GetDeletedTenantsAsync());
        // Both members, Ana and Bruno, are still in the space after it is deleted and brought
        // back.
        Assert.Equal(2, (await anaSpaces.GetMembersAsync(ana.TenantId)).Count);
    }

    [Fact]
    public async Task A_new_display_name_is_the_one_the_session_carries_and_a_new_password_the_one_to_log_in_with()
    {
        using var api = new ApiHost();
        using var ana = await Device.SignedIn(api);

        Assert.Equal((true, null), await ana.Auth.UpdateDisplayNameAsync("Ana María"));

        Assert.Equal("Ana María", ana.Auth.DisplayName);
        // "otra" is not Ana's current password, so the change is refused and the old password
        // stays valid until the correct one is given.
        Assert.False((await ana.Auth.ChangePasswordAsync("otra", "nueva1234")).Success);
        Assert.Equal((true, null), await ana.Auth.ChangePasswordAsync(AnaPassword, "nueva1234"));
        Assert.False((await ana.Auth.LoginAsync(ApiHost.Ana, AnaPassword)).Success);
        Assert.True((await ana.Auth.LoginAsync(ApiHost.Ana, "nueva1234")).Success);
    }

    [Fact]
    public async Task A_non_member_cannot_switch_in_and_a_revoked_code_is_refused()
    {
        using var api = new ApiHost();
        using var ana = await Device.SignedIn(api);
        using var bruno = await Bruno(api);
        var anaSpaces = Tenants(api, ana);

        // Bruno is not a member of Ana's space, so the switch leaves him with no tenant at all.
        await bruno.Auth.SwitchTenantAsync(ana.TenantId);
        Assert.Null(bruno.Auth.TenantId);

        var code = await anaSpaces.GenerateCodeAsync(ana.TenantId, TenantRole.Member);
        Assert.True(await anaSpaces.RevokeInvitationAsync(ana.TenantId, code!.InvitationId));
        var joined = await bruno.Auth.AcceptInvitationAsync(code.Code);
        Assert.False(joined.Success);
        // A revoked code gets the same error message as a code that does not exist. The invitation
        // is still listed afterwards, with status Revoked.
        Assert.Equal("La invitación no existe o ya no es válida.", joined.Error);
        Assert.Null(bruno.Auth.TenantId);
        Assert.Equal(TenantInvitationStatus.Revoked, Assert.Single(await anaSpaces.GetInvitationsAsync(ana.TenantId)).Status);
    }

    [Fact]
    public async Task NoSpacePage_keeps_its_options_when_the_invitation_lookup_fails()
    {
        // A stored session whose access token is due, so the lookup refreshes first; the API address answers with a web page.
        await AppSecureStorage.SetAsync("auth.accessToken", "vencido");
        await AppSecureStorage.SetAsync("auth.refreshToken", "r");
        await using var ctx = new BunitContext();
        // Loose mode lets any JS call the MudBlazor components make return a default value instead
        // of failing the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddMudServices();
        ctx.Services.AddSingleton<IAuthService>(new AuthService(new ApiClient(new HttpClient(new WebPage())
            { BaseAddress = new Uri("http://127.0.0.1/") }), null!));

        var page = ctx.Render<NoSpacePage>();

        var crashed = ctx.Renderer.UnhandledException;
        // WhenAny returns the two-second delay task only if the renderer reported no unhandled
        // exception in that time.
        Assert.NotSame(crashed, await Task.WhenAny(crashed, Task.Delay(TimeSpan.FromSeconds(2))));
        Assert.Contains("Cerrar sesion", page.Markup);
    }

    /// <summary>
    /// Answers every request with 200 OK and an HTML body, so no response the client gets contains
    /// the JSON it expects.
    /// </summary>
    private sealed class WebPage : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>Portal</html>") });
    }
}
