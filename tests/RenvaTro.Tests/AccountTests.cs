/*
 * The account jobs against the account stand-in (stubs/Services, started in this process on a
 * free loopback port): the desktop's AccountSession signing up, in, back from the store, changing
 * the password and out, the recharge order kept for the account that made it, and the plug-in's
 * AccountWriteLease over the same per-user store.
 */
using Microsoft.AspNetCore.Builder;
using RenvaTro.Services;
using RenvaTro.Transport;
using Xunit;

namespace RenvaTro.Tests;

public sealed class AccountTests : IAsyncLifetime
{
    /// <summary>
    /// The folder holds only the credential file from Store() and is deleted with everything in it
    /// in DisposeAsync, so saved tokens never carry over from one test to another.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "renvatro-account-" + Guid.NewGuid().ToString("N"));
    private WebApplication _services = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free loopback port, so _services.Urls gives the real
        // address only after StartAsync has run.
        _services = StandInServices.Create(["--urls", "http://127.0.0.1:0"]);
        await _services.StartAsync();
        _http = new HttpClient { BaseAddress = new Uri(_services.Urls.First()), Timeout = TimeSpan.FromSeconds(8) };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _services.DisposeAsync();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each call builds a new store over the same file, so a read shows what a later start of the
    /// desktop would find on disk.
    /// </summary>
    private WindowsCredentialStore Store() => new(Path.Combine(_folder, "account.token"));

    [Fact]
    public async Task SignInKeepsOnlyATokenTheServiceAccepts()
    {
        using var desktop = new AccountSession(new GalmeniaClient(_http), Store());
        await desktop.RegisterAsync("张工", "zhang@example.cn", "secret1");
        Assert.Equal(AccountState.Ready, desktop.Snapshot.State);
        Assert.Equal("张工", desktop.Snapshot.Identity!.Username);

        await desktop.LogoutAsync();
        Assert.Equal(AccountState.SignedOut, desktop.Snapshot.State);
        // Logging out also clears the saved token from the file.
        Assert.Null(await Store().ReadAsync());
        // A wrong password comes back as a GalmeniaException with status 401 and leaves the
        // session signed out.
        var refused = await Assert.ThrowsAsync<GalmeniaException>(() => desktop.LoginAsync("zhang@example.cn", "wrong"));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(AccountState.SignedOut, desktop.Snapshot.State);

        await desktop.LoginAsync("zhang@example.cn", "secret1");
        // A second session over the same file acts as the desktop starting again and restores the
        // token that the login above saved.
        using var restarted = new AccountSession(new GalmeniaClient(_http), Store());
        await restarted.RestoreAsync();
        Assert.Equal(AccountState.Ready, restarted.Snapshot.State);

        // The change revokes every earlier token, so the other session's next check ends it.
        await desktop.ChangePasswordAsync("secret1", "secret2");
        Assert.Equal(AccountState.Ready, desktop.Snapshot.State);
        await restarted.RefreshAsync();
        Assert.Equal(AccountState.ExpiredOrDisabled, restarted.Snapshot.State);
        // Once the password has changed, the old one is refused.
        await Assert.ThrowsAsync<GalmeniaException>(() => desktop.LoginAsync("zhang@example.cn", "secret1"));
        await desktop.LoginAsync("zhang@example.cn", "secret2");
        Assert.True(desktop.Snapshot.CanUseAi);
        await desktop.LogoutAsync();
        Assert.Null(await Store().ReadAsync());
    }

    [Fact]
    public async Task ASavedSignInOutlivesAStartWhileTheServiceIsDown()
    {
        // The using block disposes the first session before the service stops, so only its saved
        // token is left.
        using (var desktop = new AccountSession(new GalmeniaClient(_http), Store()))
            await desktop.RegisterAsync("陈工", "chen@example.cn", "secret1");
        await _services.StopAsync();
        using var restarted = new AccountSession(new GalmeniaClient(_http), Store());
        // With the listener stopped, the restore request fails at the connection, the state
        // becomes Unavailable, and the saved token is kept instead of cleared.
        await Assert.ThrowsAsync<HttpRequestException>(() => restarted.RestoreAsync());
        Assert.Equal(AccountState.Unavailable, restarted.Snapshot.State);
        Assert.NotNull(await Store().ReadAsync());
    }

    [Fact]
    public async Task RechargeOrderIsResumedOnlyForTheAccountThatMadeIt()
    {
        using var desktop = new AccountSession(new GalmeniaClient(_http), Store());
        var recharge = new AccountRechargeSession(desktop);
        await desktop.RegisterAsync("周工", "zhou@example.cn", "secret1");
        var tier = (await desktop.GetTiersAsync())[0];
        var first = await recharge.CreateOrResumeAsync(tier, default);
        Assert.True((await _http.GetAsync(first.QrUrl)).IsSuccessStatusCode);
        // Asking again for the same account returns the very same order object rather than
        // creating a new one.
        Assert.Same(first, await recharge.CreateOrResumeAsync(tier, default));

        await desktop.LogoutAsync();
        await desktop.RegisterAsync("吴工", "wu@example.cn", "secret1");
        // When a different account signs in, the pending order is dropped, and the next request
        // creates an order with a new id.
        Assert.Null(recharge.Order);
        Assert.NotEqual(first.OrderId, (await recharge.CreateOrResumeAsync(tier, default)).OrderId);
    }

    [Fact]
    public async Task LeaseAllowsDrawingChangesOnlyForTheLiveStoredToken()
    {
        var lease = new AccountWriteLease(new GalmeniaClient(_http), Store());
        // With no token saved yet, the lease reports account_missing.
        Assert.Equal("account_missing", (await lease.CheckAsync(default)).Code);

        using var desktop = new AccountSession(new GalmeniaClient(_http), Store());
        await desktop.RegisterAsync("李工", "li@example.cn", "secret1");
        // A new credential waits for the background refresh before any drawing change.
        Assert.Equal("account_verifying", (await lease.CheckAsync(default)).Code);
        Assert.True((await lease.RefreshAsync(default)).Allowed);
        Assert.True((await lease.CheckAsync(default)).Allowed);

        // A token the service has revoked is refused and the lease is dropped.
        var revoked = await Store().ReadAsync();
        await desktop.ChangePasswordAsync("secret1", "secret2");
        // The password change saves a new token, so the lease goes back to verifying it.
        Assert.Equal("account_verifying", (await lease.CheckAsync(default)).Code);
        // Writing the earlier token back makes the lease's refresh send a token that the password
        // change has revoked.
        await Store().WriteAsync(revoked!);
        Assert.Equal("account_invalid", (await lease.RefreshAsync(default)).Code);
        Assert.False((await lease.CheckAsync(default)).Allowed);
    }
}
