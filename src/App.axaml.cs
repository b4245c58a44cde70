/*
 * Composes the program's services and starts the connectivity, OSC and serial services. It asks
 * the port watcher for a first scan, then, on the desktop lifetime, shows the main window bound to
 * RootViewModel. An exit handler stops those services again and disposes the provider.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Spine.MVVM.View;
using Spine.MVVM.ViewModel;
using Spine.Service.Communication.Http;
using Spine.Service.Communication.Osc;
using Spine.Service.Communication.Serial;
using Spine.Service.Diagnostics;

namespace Spine;

public partial class App : Application
{
    /// <summary>
    /// The API server's base address; SPINE_API_BASE_URL points it elsewhere (e.g. the stand-in).
    /// </summary>
    public static string ApiBaseUrl =>
        Environment.GetEnvironmentVariable("SPINE_API_BASE_URL") ?? "https://app-server.example/";

    /// <summary>
    /// Null until OnFrameworkInitializationCompleted has built the provider.
    /// </summary>
    public IServiceProvider? Services { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The program's composition: every service and view model the screens use.
    /// </summary>
    public static ServiceProvider BuildServices()
    {
        var services = new ServiceCollection()
            .AddSpineCore()
            .AddSpineDevice()
            .AddSpineCommunication()
            .AddSpineFirmware()
            .AddSpineHttp()
            .AddSpineConnectivity()
            .AddSpineOffline()
            .AddSpinePlatform()
            .AddSpineViewModels();
        // Registered as one shared client whose base address comes from ApiBaseUrl, read once
        // here, so relative request paths resolve against it.
        services.AddSingleton(new HttpClient { BaseAddress = new Uri(ApiBaseUrl) });
        return services.BuildServiceProvider();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var services = BuildServices();
        Services = services;
        // These services start before any view model is resolved, so the screens find them already
        // running.
        services.GetRequiredService<IConnectivityService>().Start();
        services.GetRequiredService<IOscManager>().Initialize();
        services.GetRequiredService<ISerialPortManager>().Initialize();
        services.GetRequiredService<ISerialPortWatcher>().TriggerImmediateScan();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The window exists before RootViewModel, whose constructor resizes it for the login screen.
            var mainWindow = new MainWindow();
            desktop.MainWindow = mainWindow;
            mainWindow.DataContext = services.GetRequiredService<RootViewModel>();
            // On exit the watcher is disposed before the serial manager shuts down, and the log
            // manager is stopped after the other services. Disposing the provider comes last.
            desktop.Exit += (_, _) =>
            {
                services.GetRequiredService<IOscManager>().Shutdown();
                services.GetRequiredService<ISerialPortWatcher>().Dispose();
                services.GetRequiredService<ISerialPortManager>().Shutdown();
                services.GetRequiredService<ILogManager>().Shutdown();
                services.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
