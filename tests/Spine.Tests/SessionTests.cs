/*
 * Drives sessions through RootViewModel, with SignIn as the shared path from the login screen to
 * MainViewModel. The tests stop and restart AccountStandIn, or put another listener or a
 * StubServer on its port, and always restart it in finally. This leaves the server running for the
 * tests that follow. They cover remembered e-mail, logout with a server that does not answer,
 * token refresh and a session replaced by a second sign-in, and connectivity loss with an online
 * session and with an offline-lease session.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Spine.MVVM.ViewModel;
using Spine.Service.Communication.Http;
using Spine.Service.Device;
using Spine.Service.Localization;
using Spine.Service.Offline;
using Spine.Service.User;
using Stubs.AccountServer;
using Xunit;
using static Spine.Tests.TestSupport;

namespace Spine.Tests;

/// <summary>
/// Remember e-mail (J4), the running session (J7) and internet lost/back while signed in (J9),
/// through RootViewModel against the account-server stand-in.
/// </summary>
public class SessionTests
{
    /// <summary>
    /// Waits for the login screen, fills in the demo credentials and waits until RootViewModel has
    /// switched to MainViewModel, which it returns.
    /// </summary>
    private static async Task<MainViewModel> SignIn(RootViewModel root, bool rememberEmail = false)
    {
        await Until(() => root.CurrentViewModel is LoginViewModel);
        var login = (LoginViewModel)root.CurrentViewModel!;
        login.RememberEmail = rememberEmail;
        login.Email = "demo@example.com";
        login.Password = "demo1234";
        await login.LoginCommand.ExecuteAsync(null);
        await Until(() => root.CurrentViewModel is MainViewModel);
        return (MainViewModel)root.CurrentViewModel!;
    }

    [AvaloniaFact]
    public async Task RememberEmail_RefillsTheLoginScreenAfterLogout_OnlyWhenTicked()
    {
        using var services = App.BuildServices();
        var root = services.GetRequiredService<RootViewModel>();
        // True runs before false in the same container, so the second pass also proves that
        // unticking clears an e-mail that was remembered before.
        foreach (var remember in new[] { true, false })
        {
            var main = await SignIn(root, remember);
            main.LogoutCommand.Execute(null);
            await Until(() => root.CurrentViewModel is LoginViewModel);
            // A null e-mail counts as empty.
            Assert.Equal(remember ? "demo@example.com" : "", ((LoginViewModel)root.CurrentViewModel!).Email ?? "");
        }
    }

    [AvaloniaFact]
    public async Task Logout_WhileTheServerDoesNotAnswer_ReturnsToLoginAtOnce()
    {
        using var services = App.BuildServices();
        var root = services.GetRequiredService<RootViewModel>();
        var main = await SignIn(root);
        AccountStandIn.Stop();
        // Takes the program's connections and never answers them.
        var silent = new TcpListener(IPAddress.Loopback, AccountStandIn.Port);
        silent.Start();
        try
        {
            main.LogoutCommand.Execute(null);
            // Logout must not wait on the server; the 1000 passed to Until bounds the wait.
            await Until(() => root.CurrentViewModel is LoginViewModel, 1000);
            Assert.False(services.GetRequiredService<IUserService>().IsLoggedIn);
        }
        finally
        {
            // The silent listener is stopped before AccountStandIn restarts, because both need the
            // same port.
            silent.Stop();
            AccountStandIn.Start();
        }
    }

    [AvaloniaFact]
    public async Task ExpiredToken_IsRefreshed_AndASecondSignInEndsTheFirstSession()
    {
        // The stand-in on the program's port, with access tokens that live three seconds.
        AccountStandIn.Stop();
        // Replaces the normal server on the same port with one whose access tokens live three
        // seconds.
        var shortTokens = new StubServer(AccountStandIn.Port, Path.Combine(AppContext.BaseDirectory, "data"), TimeSpan.FromSeconds(3));
        try
        {
            using var services = App.BuildServices();
            var root = services.GetRequiredService<RootViewModel>();
            var user = services.GetRequiredService<IUserService>();
            var heartbeat = services.GetRequiredService<IHeartbeatService>();
            string? ended = null;
            heartbeat.SessionInvalidated += m => ended = m;
            await SignIn(root);
            var token = user.AccessToken;

            // 3200 ms is past the three-second lifetime, so the token is expired when the
            // heartbeat starts.
            await Task.Delay(3200);
            heartbeat.Start(); // its first beat goes out at once
            // A changed token shows that the heartbeat refreshed it, and the session stays on the
            // main screen.
            await Until(() => user.AccessToken != token);
            Assert.True(heartbeat.IsRunning);
            Assert.IsType<MainViewModel>(root.CurrentViewModel);

            // A second sign-in through IAuthService opens a new session on the server; the next
            // beat must find the first one replaced.
            Assert.True((await services.GetRequiredService<IAuthService>().LoginAsync("demo@example.com", "demo1234")).IsSuccess);
            heartbeat.Start();
            await Until(() => root.CurrentViewModel is LoginViewModel);
            // The message given to SessionInvalidated is the localized text for a replaced
            // session.
            Assert.Equal(services.GetRequiredService<ILocalizationService>().GetString("Heartbeat_SessionReplaced"), ended);
            Assert.False(user.IsLoggedIn);
        }
        finally
        {
            shortTokens.Dispose();
            AccountStandIn.Start();
        }
    }

    [AvaloniaFact]
    public async Task InternetLost_ReleasesGloves_BackResumes_OfflineLeaseSessionMustSignInAgain()
    {
        // The app's own services: its connectivity service, serial stack and port watcher run.
        var sp = Services;
        var root = sp.GetRequiredService<RootViewModel>();
        var connectivity = sp.GetRequiredService<IConnectivityService>();
        var heartbeat = sp.GetRequiredService<IHeartbeatService>();
        var user = sp.GetRequiredService<IUserService>();
        var leases = sp.GetRequiredService<IOfflineLeaseStoreService>();
        await using var gloves = new Gloves(1);
        try
        {
            var main = await SignIn(root);
            // The licence stand-in refuses; a restored licence lets the glove connect.
            await Until(() => sp.GetRequiredService<IGloveDeviceStateService>().IsConnectBlocked);
            // Restoring the licence lifts the block, so ConnectLeft can open the glove.
            await main.HandleLicenseRestoredAsync();
            var left = (await ConnectLeft()).LeftGlove;

            AccountStandIn.Stop();
            // CheckNowAsync is called straight away rather than waiting for the service's own
            // schedule; losing the internet must release the glove and stop the heartbeat without
            // leaving the main screen.
            await connectivity.CheckNowAsync();
            await Until(() => !left.GloveDevice!.IsConnected && !heartbeat.IsRunning);
            Assert.Same(main, root.CurrentViewModel);
            AccountStandIn.Start();
            await connectivity.CheckNowAsync();
            await Until(() => heartbeat.IsRunning);
            Assert.Same(main, root.CurrentViewModel);

            // An offline-lease session: a lease the test signs for this machine, restored when
            // the login screen finds no internet.
            main.LogoutCommand.Execute(null);
            await Until(() => root.CurrentViewModel is LoginViewModel);
            // The lease is signed for the hardware id the app reports, so it passes the machine
            // check on restore.
            var lease = OfflineLeaseVerifierTests.SignedLease(DateTime.UtcNow.AddDays(7), sp.GetRequiredService<IHardwareIdService>().GetHardwareId());
            await leases.SaveAsync(lease);
            // Sets up the protected time state for the lease before the login screen checks it.
            await sp.GetRequiredService<IProtectedTimeStateService>().InitializeForLeaseAsync(lease);
            AccountStandIn.Stop();
            // With the server down, the offline check restores the saved lease and signs in in
            // OfflineLease mode.
            await ((LoginViewModel)root.CurrentViewModel!).RetryOfflineCheckCommand.ExecuteAsync(null);
            await Until(() => root.CurrentViewModel is MainViewModel && user.SessionMode == AuthSessionMode.OfflineLease);

            AccountStandIn.Start();
            await connectivity.CheckNowAsync();
            // When the internet comes back during an offline-lease session, the app asks the user
            // to reconnect; confirming signs out and returns to login.
            await Until(() => root.IsOfflineReconnectPopupOpen);
            await root.ConfirmOfflineReconnectPopupCommand.ExecuteAsync(null);
            Assert.IsType<LoginViewModel>(root.CurrentViewModel);
            Assert.False(user.IsLoggedIn);
        }
        finally
        {
            AccountStandIn.Start();
            // The lease and the time state are deleted, so no offline session remains for other
            // tests.
            await leases.DeleteAsync();
            await sp.GetRequiredService<IProtectedTimeStateService>().DeleteAsync();
        }
    }
}
