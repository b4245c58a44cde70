/*
 * These tests check three flows: startup reaching the login view at a fixed window size, the udev
 * setup popup's close, refused-install and successful-install paths driven by PATH and an
 * environment flag, and navigation from register back to login.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Spine.MVVM.View;
using Spine.MVVM.ViewModel;
using Xunit;
using static Spine.Tests.TestSupport;

namespace Spine.Tests;

/// <summary>
/// The start (J1), the udev popup (J2) and the register screen, through the program's composition
/// with the pkexec/udevadm stand-ins in stubs/bin.
/// </summary>
public class StartTests
{
    private const string RulesPath = "/etc/udev/rules.d/99-spine.rules";

    /// <summary>
    /// Walks five levels up from the test output directory to the repository's stubs/bin, so it
    /// relies on the build output layout.
    /// </summary>
    private static readonly string StubBin = Path.GetFullPath(
        Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "bin"));

    [AvaloniaFact]
    public async Task Start_OpensTheWindowOnTheLoginScreen()
    {
        using var services = App.BuildServices();
        var window = new MainWindow();
        window.Show();
        window.DataContext = services.GetRequiredService<RootViewModel>();
        var root = (RootViewModel)window.DataContext;

        // Until polls every 20 ms for up to 8 s, then asserts, so a screen that never appears
        // fails the test.
        await Until(() => root.CurrentViewModel is LoginViewModel);
        Assert.Equal(480, window.Width);
        Assert.Equal(640, window.Height);
        Assert.NotNull(window.GetVisualDescendants().OfType<LoginView>().FirstOrDefault());
    }

    [AvaloniaFact]
    public async Task UdevPopup_LaterCloses_InstallWritesTheRules_RefusalShowsTheFailure()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending puts the stubbed tools ahead of any real ones; the finally block restores the
        // original PATH.
        Environment.SetEnvironmentVariable("PATH", StubBin + ":" + path);
        Directory.CreateDirectory(Path.GetDirectoryName(RulesPath)!);
        // With no rules file, the freshly composed root is expected to open the popup at once.
        File.Delete(RulesPath);
        try
        {
            using var services = App.BuildServices();
            var root = services.GetRequiredService<RootViewModel>();
            Assert.True(root.IsUdevSetupPopupOpen);
            root.CloseUdevSetupPopupCommand.Execute(null);
            Assert.False(root.IsUdevSetupPopupOpen);

            // Reopened by hand because the close command above shut it.
            root.IsUdevSetupPopupOpen = true;
            // With this flag set, the install is expected to be refused, leaving the popup open
            // and the file unwritten.
            Environment.SetEnvironmentVariable("SPINE_PKEXEC_DENY", "1");
            await root.InstallUdevRulesCommand.ExecuteAsync(null);
            Assert.True(root.IsUdevSetupPopupOpen);
            Assert.True(root.HasUdevSetupFailed);
            Assert.False(File.Exists(RulesPath));

            Environment.SetEnvironmentVariable("SPINE_PKEXEC_DENY", null);
            await root.InstallUdevRulesCommand.ExecuteAsync(null);
            Assert.False(root.IsUdevSetupPopupOpen);
            Assert.Contains("2fe3", File.ReadAllText(RulesPath));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("SPINE_PKEXEC_DENY", null);
            File.Delete(RulesPath);
        }
    }

    [AvaloniaFact]
    public async Task ShowRegister_ShowsTheRegisterScreen_AndBackReturnsToLogin()
    {
        using var services = App.BuildServices();
        var root = services.GetRequiredService<RootViewModel>();
        await Until(() => root.CurrentViewModel is LoginViewModel);

        root.ShowRegister();
        var register = Assert.IsType<RegisterViewModel>(root.CurrentViewModel);
        Assert.True(root.IsLoginOrRegister);

        register.BackHomeCommand.Execute(null);
        // The return to login is awaited rather than asserted at once.
        await Until(() => root.CurrentViewModel is LoginViewModel);
    }
}
