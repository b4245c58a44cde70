/*
 * Drives the main screen through containers built by App.BuildServices or the shared Services,
 * against the account server run by AccountStandIn. Sign-in must show news and the licence
 * monitor's alert, and logout must clear both and invalidate the access token on the server. A
 * licence loss must disconnect and block the left glove until it is restored. The home page must
 * open its links, or show a placeholder when the server is down, and the what's-new popup must
 * show once per version.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Spine.Common.Enums;
using Spine.MVVM.ViewModel;
using Spine.Service.Localization;
using Spine.Service.User;
using Xunit;
using static Spine.Tests.TestSupport;

namespace Spine.Tests;

/// <summary>
/// The main screen (J8, J10-J13) through the program's composition, against the stand-ins.
/// </summary>
public class MainScreenTests
{
    [AvaloniaFact]
    public async Task SignIn_OpensHomeWithNewsAndTheLicenceReason_LogoutReturnsToLogin()
    {
        using var services = App.BuildServices();
        var root = services.GetRequiredService<RootViewModel>();
        // RootViewModel reaches the login screen on its own after start-up, so the test waits for
        // it before typing credentials.
        await Until(() => root.CurrentViewModel is LoginViewModel);
        var login = (LoginViewModel)root.CurrentViewModel!;
        login.Email = "demo@example.com";
        login.Password = "demo1234";
        await login.LoginCommand.ExecuteAsync(null);

        // Waits for both the alerts and the news, since they arrive separately after sign-in.
        await Until(() => root.CurrentViewModel is MainViewModel { DeviceAlerts.Count: > 0, HomeVm.HasNews: true });
        var main = (MainViewModel)root.CurrentViewModel!;
        var loc = services.GetRequiredService<ILocalizationService>();
        Assert.True(main.IsHomeSelected);
        // The news title depends on the language the localization service started with, so either
        // translation is accepted.
        Assert.Equal(loc.CurrentLanguageCode == "en" ? "New glove firmware released" : "새 장갑 펌웨어 배포", main.HomeVm.NewsItems[0].Title);
        // The stand-in's licence list is empty: the monitor's reason shows and gloves may not connect.
        Assert.Equal(loc.Format("LicenseMonitor_Invalid_NoPlatformLicense", "LINUX"), main.DeviceAlerts.Single().Message);
        Assert.True(services.GetRequiredService<Spine.Service.Device.IGloveDeviceStateService>().IsConnectBlocked);

        // The token is read before logout, so it can still be sent to the server afterwards.
        var token = services.GetRequiredService<IUserService>().AccessToken;
        main.LogoutCommand.Execute(null);
        await Until(() => root.CurrentViewModel is LoginViewModel && main.DeviceAlerts.Count == 0);
        Assert.False(services.GetRequiredService<IUserService>().IsLoggedIn);
        Assert.False(services.GetRequiredService<Spine.Service.Device.IGloveDeviceStateService>().IsConnectBlocked);
        // The server was told: it refuses the old access token.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        // Polled rather than checked once, because the server may be told of the logout only after
        // the view model has returned to login.
        await Until(() => http.GetAsync(AccountStandIn.BaseUrl + "api/user/profile").Result.StatusCode == HttpStatusCode.Unauthorized);
    }

    [AvaloniaFact]
    public async Task LicenceInvalidated_DisconnectsAndBlocksTheGlove_UntilRestored()
    {
        await using var gloves = new Gloves(1);
        var main = Services.GetRequiredService<MainViewModel>();
        var left = (await ConnectLeft()).LeftGlove;

        // The reason passed in is the text the alert must show.
        await main.HandleLicenseInvalidatedAsync("no licence");
        Assert.Contains(main.DeviceAlerts, a => a.Message == "no licence");
        Assert.False(left.GloveDevice!.IsConnected);
        // Toggling while blocked must leave the glove disconnected rather than start a connection.
        left.ToggleConnectionCommand.Execute(null);
        Assert.False(left.GloveDevice!.IsConnected);

        await main.HandleLicenseRestoredAsync();
        Assert.DoesNotContain(main.DeviceAlerts, a => a.Message == "no licence");
        left.ToggleConnectionCommand.Execute(null);
        await Until(() => left.DeviceCommStatus == GloveDeviceCommStatus.Connected);
        // Disconnects before the gloves object is disposed at the end of the method by await
        // using.
        await main.DisconnectAllDevicesAsync();
    }

    [AvaloniaFact]
    public async Task Home_ShowsTheStandInNews_BannerAndCardsOpenTheirLinks()
    {
        using var services = App.BuildServices();
        var home = services.GetRequiredService<HomeViewModel>();

        await home.RefreshAsync(true);

        Assert.True(home.HasNews);
        Assert.Equal(2, home.NewsItems.Count);
        // The images load after RefreshAsync has returned, so the test waits for all of them.
        await Until(() => home.NewsItems.All(n => n.Image != null));
        home.NewsItems[1].OpenCommand.Execute(null);
        Assert.NotNull(await UrlOpenerStandIn.Opened("https://www.vendor.example/news/1"));
        home.OpenMainLinkCommand.Execute(null);
        Assert.NotNull(await UrlOpenerStandIn.Opened("https://www.vendor-site.example/"));
    }

    [AvaloniaFact]
    public async Task Home_WithoutNews_ShowsThePlaceholder()
    {
        using var services = App.BuildServices();
        var home = services.GetRequiredService<HomeViewModel>();
        // The server is down only during the refresh and is restarted in finally, so the tests
        // that follow find it running.
        AccountStandIn.Stop();
        try
        {
            await home.RefreshAsync(true);
        }
        finally
        {
            AccountStandIn.Start();
        }

        Assert.False(home.HasNews);
        Assert.NotNull(home.PlaceholderImage);
        Assert.Equal(services.GetRequiredService<ILocalizationService>().GetString("Home_Placeholder"), home.PlaceholderText);
    }

    [AvaloniaFact]
    public async Task WhatsNew_ShowsTheReleaseNotesOncePerVersion()
    {
        using var services = App.BuildServices();
        var update = services.GetRequiredService<AppUpdateViewModel>();

        // With no newer version, the first check shows the what's-new popup instead of an update
        // notice.
        await update.CheckForUpdateAsync();
        Assert.False(update.HasUpdateNotification);
        Assert.True(update.IsWhatsNewPopupOpen);
        // Ticking dismiss before confirming is what stops the popup on the second check for the
        // same version.
        update.IsWhatsNewDismissChecked = true;
        update.ConfirmWhatsNewCommand.Execute(null);

        await update.CheckForUpdateAsync();
        Assert.False(update.IsWhatsNewPopupOpen);
    }
}
