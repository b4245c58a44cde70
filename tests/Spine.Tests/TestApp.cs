using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Spine.Tests.TestApp))]
// Avalonia's headless dispatcher is one thread; the app's singletons are shared too.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Spine.Tests;

/// <summary>
/// Runs the program's own App (its resources and composition) on Avalonia's headless platform.
/// Settings, logs and leases go to a fresh folder per test run.
/// </summary>
public static class TestApp
{
    public static readonly string DataHome = Directory.CreateTempSubdirectory("spine-tests-").FullName;

    [ModuleInitializer]
    internal static void IsolateUserData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataHome);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
