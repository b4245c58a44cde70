/*
 * Signs in through the login screen using containers from App.BuildServices. One test types
 * through the headless keyboard, including a caps-lock check and Enter to submit. The others set
 * the view model's fields and run LoginCommand, covering a wrong password, a blank password
 * rejected before any request, and an unreachable server with no stored lease.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using Spine.MVVM.View;
using Spine.MVVM.ViewModel;
using Spine.Service.Localization;
using Spine.Service.Offline;
using Spine.Service.User;
using Xunit;

namespace Spine.Tests;

/// <summary>
/// Sign-in through the program's composition and the login screen, against the account-server
/// stand-in.
/// </summary>
public class SignInTests
{
    [AvaloniaFact]
    public async Task TypingCredentialsAndEnter_SignsInOnline_WithoutStoringALease()
    {
        using var services = App.BuildServices();
        var vm = services.GetRequiredService<LoginViewModel>();
        var signedIn = false;
        // OnLoginSuccess is the only sign that login finished successfully in this test, since
        // there is no RootViewModel to switch screens.
        vm.OnLoginSuccess += () => signedIn = true;
        var view = new LoginView { DataContext = vm };
        var window = new Window { Content = view };
        window.Show();

        view.FindControl<TextBox>("EmailBox")!.Focus();
        window.KeyTextInput("demo@example.com");
        view.FindControl<TextBox>("PasswordBox")!.Focus();
        // An upper-case A with no Shift modifier makes the view model report caps lock on.
        window.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "A");
        Assert.True(vm.IsCapsLockOn);
        // Backspace removes that A, so the password field holds only the typed password.
        window.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
        window.KeyTextInput("demo1234");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // Enter starts the command from the view, so the test awaits the running task instead of
        // calling the command again.
        await vm.LoginCommand.ExecutionTask!;

        var user = services.GetRequiredService<IUserService>();
        // ErrorMessage becomes the failure text, showing why sign-in failed.
        Assert.True(signedIn, vm.ErrorMessage);
        Assert.Equal(AuthSessionMode.OnlineJwt, user.SessionMode);
        Assert.Equal("Demo User", user.UserName);
        // The licence server refuses the lease, so nothing is kept for offline use.
        Assert.False(services.GetRequiredService<IOfflineLeaseStoreService>().Exists());
    }

    [AvaloniaFact]
    public async Task WrongPassword_ShowsTheClientMessageForTheServerErrorCode()
    {
        using var services = App.BuildServices();
        var vm = services.GetRequiredService<LoginViewModel>();
        vm.Email = "demo@example.com";
        vm.Password = "wrong";

        await vm.LoginCommand.ExecuteAsync(null);

        var lang = services.GetRequiredService<ILocalizationService>().CurrentLanguageCode;
        // The expected message depends on the current language, so both translations are listed.
        Assert.Equal(lang == "en" ? "Invalid email or password." : "이메일 또는 비밀번호가 올바르지 않습니다.", vm.ErrorMessage);
        Assert.False(services.GetRequiredService<IUserService>().IsLoggedIn);
    }

    [AvaloniaFact]
    public async Task EmptyPassword_ShowsTheCodesOwnMessage_WithoutCallingTheServer()
    {
        using var services = App.BuildServices();
        var vm = services.GetRequiredService<LoginViewModel>();
        vm.Email = "demo@example.com";
        // A single space counts as empty, so the command fails before contacting the server.
        vm.Password = " ";

        await vm.LoginCommand.ExecuteAsync(null);

        var text = services.GetRequiredService<ILocalizationService>().GetString("Login_Error_EmptyEmailPassword");
        // Makes sure a real translation exists, so the test cannot pass by comparing the key with
        // itself.
        Assert.NotEqual("Login_Error_EmptyEmailPassword", text);
        Assert.Equal(text, vm.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task ServerUnreachable_ShowsOfflinePanel_LeaseNotFound()
    {
        using var services = App.BuildServices();
        var vm = services.GetRequiredService<LoginViewModel>();
        AccountStandIn.Stop();
        try
        {
            // InitializeAsync runs the connectivity check while the server is down, and the server
            // is restarted in finally.
            await vm.InitializeAsync();
        }
        finally
        {
            AccountStandIn.Start();
        }

        Assert.False(vm.IsInternetAvailable);
        var text = services.GetRequiredService<ILocalizationService>().GetString("Login_OfflineStatus_LeaseNotFound");
        // No lease is stored, so the offline panel reports that none was found.
        Assert.Equal(text, vm.OfflineStatusMessage);
    }
}
