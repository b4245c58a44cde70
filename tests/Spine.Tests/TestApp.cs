using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Microsoft.Extensions.DependencyInjection;
using Spine.Service.Communication.Osc;
using Spine.Service.Communication.Serial;
using Spine.Service.Diagnostics;
using Xunit.Sdk;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Spine.Tests.TestApp))]
// Avalonia's headless dispatcher is one thread; the app's singletons are shared within a test.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: Spine.Tests.StopAppAfterTest]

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

/// <summary>
/// Avalonia's headless tests start a new App, with a composition of its own, for every test and
/// never end it. At the test's end its services stop as at the program's exit (App.axaml.cs), so
/// no earlier App's port watcher, connectivity poll or settings copy runs on into later tests.
/// </summary>
public sealed class StopAppAfterTestAttribute : BeforeAfterTestAttribute
{
    public override void After(MethodInfo methodUnderTest)
    {
        if (Application.Current is not App { Services: ServiceProvider services }) return;
        services.GetRequiredService<IOscManager>().Shutdown();
        services.GetRequiredService<ISerialPortWatcher>().Dispose();
        services.GetRequiredService<ISerialPortManager>().Shutdown();
        services.GetRequiredService<ILogManager>().Shutdown();
        services.Dispose();
    }
}
