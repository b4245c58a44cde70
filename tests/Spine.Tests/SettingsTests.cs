/*
 * Drives the settings screen and the developer console through the app's own view models. A
 * language change must re-translate the open views and persist. Developer mode must show and hide
 * the console, which receives live log lines. File logging must write into the folder the picker
 * returns, and managing the account must open the portal through the URL opener.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Spine.Common.Enums;
using Spine.MVVM.View;
using Spine.MVVM.ViewModel;
using Spine.Service;
using Spine.Service.Diagnostics;
using Xunit;
using static Spine.Tests.TestSupport;

namespace Spine.Tests;

/// <summary>
/// Settings and the Developer console (J22, J23) through the program's composition.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// Returns the same folder for any title or start path, so ChangeLogDirectoryCommand needs no
    /// dialog.
    /// </summary>
    private sealed class FolderPicker(string path) : IFolderPickerService
    {
        public Task<string?> PickFolderAsync(string title, string? startPath = null) => Task.FromResult<string?>(path);
    }

    [AvaloniaFact]
    public async Task English_ReTranslatesTheOpenScreens_AndIsSaved()
    {
        // The app's own services: the views' Loc bindings read them.
        var main = Services.GetRequiredService<MainViewModel>();
        var window = new Window { Content = new MainView { DataContext = main } };
        window.Show();
        var settings = main.SettingVm;
        main.ToSettingCommand.Execute(null);
        try
        {
            settings.SelectedLanguage = settings.AvailableLanguages.Single(l => l.Code == "en");
            // Texts update through bindings after the change, so the test waits for them; the view
            // model's title is read directly.
            await Until(() => window.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "Settings"));
            Assert.Equal("News", main.HomeVm.Title);
            await Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Language"));
            // A new AppSettingsService reads the stored setting, showing the language was saved
            // and not just applied.
            Assert.Equal("en", new AppSettingsService().GetLanguageCode());
        }
        finally
        {
            // Korean is put back even if an assertion fails, so other tests see the same language.
            settings.SelectedLanguage = settings.AvailableLanguages.Single(l => l.Code == "ko");
        }
    }

    [AvaloniaFact]
    public async Task DeveloperMode_ShowsTheConsole_WithLiveLogLines()
    {
        using var services = App.BuildServices();
        var main = services.GetRequiredService<MainViewModel>();
        Assert.False(main.IsDeveloperConsoleVisible);

        main.SettingVm.IsDeveloperModeEnabled = true;
        Assert.True(main.IsDeveloperConsoleVisible);
        // The setting is stored against the user key of the settings view model.
        Assert.True(services.GetRequiredService<IAppSettingsService>().GetDeveloperModeEnabled(main.SettingVm.UserKey));
        main.ToDeveloperConsoleCommand.Execute(null);
        services.GetRequiredService<ILogManager>().AddLog("console line", LogSource.UserAction, LogLevel.Warning);
        await Until(() => main.DeveloperConsoleVm.Logs.Any(l => l.Message == "console line"));

        // Turning the mode off while the console is open hides it and selects Home again.
        main.SettingVm.IsDeveloperModeEnabled = false;
        Assert.False(main.IsDeveloperConsoleVisible);
        Assert.True(main.IsHomeSelected);
    }

    [AvaloniaFact]
    public async Task FileLogging_WritesIntoTheChosenFolder()
    {
        using var services = App.BuildServices();
        var folder = Directory.CreateTempSubdirectory("spine-logs-").FullName;
        // The picker is passed as an extra argument, and the container supplies the rest of the
        // constructor's parameters.
        var vm = ActivatorUtilities.CreateInstance<SettingViewModel>(services, new FolderPicker(folder));

        vm.IsFileLoggingEnabled = true;
        // Logging is enabled first, then the folder is chosen through the picker.
        await vm.ChangeLogDirectoryCommand.ExecuteAsync(null);
        var log = services.GetRequiredService<ILogManager>();
        log.AddLog("file line", LogSource.UserAction, LogLevel.Info);
        // The file is read only after Shutdown, so the line is expected to be written by then.
        log.Shutdown();

        // Exactly one file must exist in the new temporary folder.
        var file = Assert.Single(Directory.GetFiles(folder));
        Assert.Contains("file line", File.ReadAllText(file));
        Assert.Equal(folder, services.GetRequiredService<IAppSettingsService>().GetLogDirectory(vm.UserKey));
    }

    [AvaloniaFact]
    public async Task ManageAccount_OpensThePortalWithATicket()
    {
        using var services = App.BuildServices();
        var login = services.GetRequiredService<LoginViewModel>();
        login.Email = "demo@example.com";
        login.Password = "demo1234";
        // Signs in through LoginViewModel directly, with no RootViewModel, so SettingViewModel has
        // a logged-in user to show.
        await login.LoginCommand.ExecuteAsync(null);
        var vm = services.GetRequiredService<SettingViewModel>();
        Assert.Equal("Demo User", vm.UserName);

        await vm.ManageAccountCommand.ExecuteAsync(null);

        Assert.NotNull(await UrlOpenerStandIn.Opened("https://portal.example/sso?ticket="));
    }
}
