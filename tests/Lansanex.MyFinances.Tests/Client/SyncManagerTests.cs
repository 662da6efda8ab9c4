/*
 * Checks SyncManager's push and pull, conflict handling, skipped rows, and how it clears local
 * data when the space changes, all against the in-process API host. The device under test runs the
 * app's SyncManager. A second login of Ana's plays the other device by calling api/sync directly.
 * Tests that depend on a background sync cycle subscribe to StateChanged or AuthStateChanged
 * before the session changes. They then wait for that event with a time limit before flushing and
 * checking rows in the local database.
 */
using Lansanex.MyFinances.Core.Constants;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Infrastructure.Data;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Tests.Api;
using Microsoft.EntityFrameworkCore;
using static Lansanex.MyFinances.Tests.Api.ApiHost;

namespace Lansanex.MyFinances.Tests.Client;

/// <summary>SyncManager against the API stand-in; the second device is a plain client of api/sync.</summary>
[Collection(nameof(Device))]
public sealed class SyncManagerTests : IDisposable
{
    private readonly ApiHost _api = new();

    public void Dispose() => _api.Dispose();

    /// <summary>
    /// Each call is a fresh login of Ana's, so its session is independent of the device's.
    /// </summary>
    private Task<AuthResponse> OtherDevice() => _api.Login(Ana, AnaPassword);

    /// <summary>
    /// The query filters are ignored, so a row the context would otherwise hide still counts. Null
    /// therefore means the payee row is really gone from the device.
    /// </summary>
    private Task<string?> NameOf(Device device, Guid payeeId) =>
        device.Db(db => db.Payees.IgnoreQueryFilters().Where(p => p.Id == payeeId).Select(p => p.DisplayName).SingleOrDefaultAsync());

    [Fact]
    public async Task A_row_saved_here_is_pushed_and_the_other_device_pulls_it()
    {
        using var device = await Device.SignedIn(_api);
        var id = Guid.NewGuid();
        await device.Save(new Payee { Id = id, DisplayName = "Kiosco", Type = PayeeType.Business });

        Assert.True(await device.Sync.FlushPendingChangesAsync());

        // A null cursor makes the other device pull everything, so the pushed payee must be among
        // the results.
        var pulled = await _api.Sync(await OtherDevice(), null);
        Assert.Equal("Kiosco", Assert.Single(pulled.Changes.Payees!, p => p.Id == id).DisplayName);
    }

    [Fact]
    public async Task A_newer_server_row_overwrites_the_local_copy_and_an_older_one_does_not()
    {
        using var device = await Device.SignedIn(_api);
        // The first flush sets the push cursor. The rows below then count as already synced
        // instead of as local edits.
        Assert.True(await device.Sync.FlushPendingChangesAsync());
        // Copies already in step with the server (older than the push cursor): kept with their own stamps.
        var (older, newer, now) = (Guid.NewGuid(), Guid.NewGuid(), DateTime.UtcNow);
        // Suppressing sync saves the rows without queuing them as pending changes. They keep their
        // own UpdatedAt values, two hours and thirty minutes old.
        using (SyncSuppressor.Suppress())
            await device.Save(
                new Payee { Id = older, DisplayName = "Local", TenantId = device.TenantId, UpdatedAt = now.AddHours(-2) },
                new Payee { Id = newer, DisplayName = "Local", TenantId = device.TenantId, UpdatedAt = now.AddMinutes(-30) });
        var other = await OtherDevice();
        await _api.Sync(other, null, new SyncChanges(Payees:
            [Payee(older, other, "Servidor", now.AddHours(-1)), Payee(newer, other, "Servidor", now.AddHours(-1))]));

        // Both server copies are stamped one hour ago. That is newer than the local copy from two
        // hours ago, which is overwritten, but older than the one from thirty minutes ago, which
        // is kept.
        Assert.True(await device.Sync.FlushPendingChangesAsync());

        Assert.Equal("Servidor", await NameOf(device, older));
        Assert.Equal("Local", await NameOf(device, newer));
    }

    [Fact]
    public async Task A_child_whose_parent_is_missing_is_skipped_and_noted()
    {
        using var device = await Device.SignedIn(_api);
        var (alias, payee) = (Guid.NewGuid(), Guid.NewGuid());
        var other = await OtherDevice();
        // The alias points to a payee id that neither side has, so its parent is missing on the
        // pull.
        await _api.Sync(other, null, new SyncChanges(PayeeAliases: [SyncMappers.ToDto(new PayeeAlias
            { Id = alias, PayeeId = payee, Name = "Kiosco SRL", TenantId = other.TenantId!.Value, UpdatedAt = DateTime.UtcNow })]));

        Assert.True(await device.Sync.FlushPendingChangesAsync());

        Assert.Contains($"PayeeAlias {alias} sin Payee {payee}", device.Sync.LastSkipped);
        Assert.False(await device.Db(db => db.PayeeAliases.IgnoreQueryFilters().AnyAsync(a => a.Id == alias)));
        // The skipped alias does not stop the pull: the space's own categories still arrive.
        Assert.True(await device.Db(db => db.Categories.AnyAsync(c => !c.IsSystem)), "the rest of the pull was saved");
    }

    [Fact]
    public async Task A_change_of_space_wipes_the_rows_of_the_one_before()
    {
        using var device = await Device.SignedIn(_api);
        var (first, payee) = (device.TenantId, Guid.NewGuid());
        await device.Save(new Payee { Id = payee, DisplayName = "Kiosco" });
        Assert.True(await device.Sync.FlushPendingChangesAsync());
        var reset = new TaskCompletionSource();
        // The handler is attached before the session changes, so the NeverSynced state from the
        // reset cannot be missed.
        device.Sync.StateChanged += (_, state) => { if (state == SyncState.NeverSynced) reset.TrySetResult(); };

        await device.Auth.ApplyAuthResponseAsync(await _api.NewSpace("Trabajo"));
        await reset.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // After the reset, a flush pulls the new space's rows, so the checks below see the new
        // tenant's data.
        Assert.True(await device.Sync.FlushPendingChangesAsync());

        Assert.Null(await NameOf(device, payee));
        Assert.False(await device.Db(db => db.Categories.IgnoreQueryFilters().AnyAsync(c => c.TenantId == first && !c.IsSystem)));
        Assert.True(await device.Db(db => db.Categories.AnyAsync(c => c.TenantId == device.TenantId && !c.IsSystem)));
        // The reset removes only the previous tenant's rows; seeded system currencies stay.
        Assert.True(await device.Db(db => db.Currencies.AnyAsync(c => c.Id == SeedIds.CurrencyArs)), "system rows stay");
    }

    [Fact]
    public async Task A_login_to_another_space_after_a_logout_wipes_the_rows_of_the_one_before()
    {
        using var device = await Device.SignedIn(_api);
        var payee = Guid.NewGuid();
        await device.Save(new Payee { Id = payee, DisplayName = "Kiosco" });
        Assert.True(await device.Sync.FlushPendingChangesAsync());
        await device.Auth.LogoutAsync();
        var synced = new TaskCompletionSource();
        // Here the test waits for Synced, so the cycle started by the new session must clear the
        // old rows and finish before the check.
        device.Sync.StateChanged += (_, state) => { if (state == SyncState.Synced) synced.TrySetResult(); };

        await device.Auth.ApplyAuthResponseAsync(await _api.NewSpace("Trabajo"));
        await synced.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Null(await NameOf(device, payee));
    }

    [Fact]
    public async Task A_reset_asked_for_during_a_cycle_waits_for_it_and_then_pulls_everything_again()
    {
        using var device = await Device.SignedIn(_api);
        Assert.True(await device.Sync.FlushPendingChangesAsync());
        // The other login switches to the device's space, which gives a session valid for that
        // tenant.
        var session = await _api.Call<AuthResponse>(HttpMethod.Post, "api/auth/switch-tenant", await OtherDevice(), new SwitchTenantRequest(device.TenantId));
        // The server refuses this access token, so the cycle it starts refreshes it mid-way (the second notice): the reset comes then.
        var (notices, reset) = (0, new TaskCompletionSource<Task>());
        // The first notice comes from applying the session and the second from the refresh in the
        // middle of the cycle. The reset is started at that point and its task is kept.
        device.Auth.AuthStateChanged += (_, _) => { if (++notices == 2) reset.SetResult(device.Sync.ResetLocalDataAsync()); };

        // Appending "x" makes the server refuse the access token, which forces the refresh.
        await device.Auth.ApplyAuthResponseAsync(session with { AccessToken = session.AccessToken + "x" });
        // The outer await gets the reset task once it has been started; the inner await waits for
        // the reset itself to finish.
        await await reset.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(await device.Sync.FlushPendingChangesAsync());

        Assert.True(await device.Db(db => db.Categories.AnyAsync(c => !c.IsSystem)), "the space's rows came back");
    }
}
