/*
 * Groups the application's dependency-injection registrations into layer-specific extension
 * methods. Each method adds to the given IServiceCollection and returns that same collection, so
 * the calls can be chained. Apart from a few transient view models, every service is a singleton:
 * the provider builds it once on first resolve and then shares it, so stateful stores, managers
 * and view models are shared by all consumers. The order in which these methods are called does
 * not change resolution, except that the last registration of an interface is the one injected as
 * a single instance.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Spine.MVVM.ViewModel;
using Spine.Service;
using Spine.Service.AppUpdate;
using Spine.Service.Calibration;
using Spine.Service.Communication;
using Spine.Service.Communication.Osc;
using Spine.Service.Communication.Serial;
using Spine.Service.Communication.Serial.Parsing;
using Spine.Service.Communication.Serial.Processing;
using Spine.Service.Communication.Http;
using Spine.Service.Offline;
using Spine.Service.Device;
using Spine.Service.Firmware;
using Spine.Service.Diagnostics;
using Spine.Service.HandSDK;
using Spine.Service.Localization;
using Spine.Service.Navigation;
using Spine.Service.User;
using Spine.Service.View;
using Spine.Service.View.Device;
using Spine.Store;

namespace Spine;

/// <summary>
/// IServiceCollection 擴充元件。將 Spine 的各層服務拆分為多個語義化的 AddSpineXxx 方法。
/// </summary>
internal static class ServiceCollectionExtensions
{
    /// <summary>核心服務：設定、本地化、跨檢視狀態、導航、視圖管理與診斷。</summary>
    public static IServiceCollection AddSpineCore(this IServiceCollection services)
    {
        // Registration creates nothing. The built provider constructs each singleton on first
        // resolve, after all AddSpineXxx methods have run, so a constructor dependency may be
        // registered in any of these methods.
        services.AddSingleton<IAppSettingsService, AppSettingsService>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<LocalizationBindingSource>();
        // Registered by concrete type, so consumers must ask for MainNavigationStore itself. Being
        // a singleton, every service and view model that injects it shares one instance.
        services.AddSingleton<MainNavigationStore>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IViewManager, ViewManager>();
        // ILogManager 立即註冊 + Lazy<ILogManager> 延遲註冊：
        // 讓其他服務可注入 Lazy<ILogManager>，推遲 ILogManager 的解析。
        services.AddSingleton<ILogManager, LogManager>();
        // The factory captures the provider and resolves through it, so Value returns the same
        // LogManager singleton as direct injection. Nothing is resolved until Value is read, so a
        // service that LogManager's own construction needs can still take Lazy<ILogManager>
        // without a circular-dependency failure.
        services.AddSingleton<Lazy<ILogManager>>(sp => new Lazy<ILogManager>(() => sp.GetRequiredService<ILogManager>()));
        services.AddSingleton<IDebugGuard, DebugGuard>();
        return services;
    }

    /// <summary>硬體驅動層服務：裝置狀態與動作、序列通訊、韌體版本、健康監測、裝置檢視狀態。</summary>
    public static IServiceCollection AddSpineDevice(this IServiceCollection services)
    {
        // Concrete singleton, so every device service and view model that injects GloveDeviceStore
        // reads and writes the same instance.
        services.AddSingleton<GloveDeviceStore>();
        services.AddSingleton<IGloveDeviceStateService, GloveDeviceStateService>();
        services.AddSingleton<IGloveDeviceActionService, GloveDeviceActionService>();
        services.AddSingleton<IHandSdkService, HandSdkService>();
        services.AddSingleton<ICalibrationJsonService, CalibrationJsonService>();
        services.AddSingleton<ISerialMessageParser, SerialMessageParser>();
        services.AddSingleton<ISerialDataProcessor, SerialDataProcessor>();
        services.AddSingleton<ISerialCommandSender, SerialCommandSender>();
        // Only this line binds serial port enumeration to the desktop implementation. A later
        // ISerialPortEnumerator registration would replace it for single-instance injection.
        services.AddSingleton<ISerialPortEnumerator, DesktopSerialPortEnumerator>();
        services.AddSingleton<ISerialPortManager, SerialPortManager>();
        services.AddSingleton<ISerialPortWatcher, SerialPortWatcher>();
        services.AddSingleton<IDeviceHealthMonitor, DeviceHealthMonitor>();
        services.AddSingleton<IDeviceViewStateManager, DeviceViewStateManager>();
        return services;
    }

    /// <summary>通訊輸出層：OSC 輸出、gRPC 感測器串流。</summary>
    public static IServiceCollection AddSpineCommunication(this IServiceCollection services)
    {
        services.AddSingleton<IOscManager, OscManager>();
        services.AddSingleton<IOscMessageSender, OscMessageSender>();
        return services;
    }

    /// <summary>韌體升級：韌體燒錄、軸頸韌體升級、韌體相容性。</summary>
    public static IServiceCollection AddSpineFirmware(this IServiceCollection services)
    {
        return services;
    }

    /// <summary>線上 HTTP：登入、設定檔、授權、心跳、授權監測、帳號入口、Atlas 韌體端點、電子報訂閱、版本說明。</summary>
    public static IServiceCollection AddSpineHttp(this IServiceCollection services)
    {
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IProfileService, ProfileService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IHeartbeatService, HeartbeatService>();
        services.AddSingleton<ILicenseMonitorService, LicenseMonitorService>();
        services.AddSingleton<IAccountPortalService, AccountPortalService>();
        services.AddSingleton<IAtlasFirmwareService, AtlasFirmwareService>();

        services.AddSingleton<INewsletterService, NewsletterService>();
        services.AddSingleton<IReleaseNotesService, ReleaseNotesService>();
        return services;
    }

    /// <summary>連線狀態：連線檢查與連線狀態服務。</summary>
    public static IServiceCollection AddSpineConnectivity(this IServiceCollection services)
    {
        // Consumers inject IConnectivityChecker and receive the HTTP-based implementation, so
        // swapping the checker means changing only this line.
        services.AddSingleton<IConnectivityChecker, HttpConnectivityChecker>();
        services.AddSingleton<IConnectivityService, ConnectivityService>();
        return services;
    }

    /// <summary>離線啟動：租約、硬體識別、租約儲存、租約驗證、使用者設定檔快取、時間保護、離線時間守衛。</summary>
    public static IServiceCollection AddSpineOffline(this IServiceCollection services)
    {
        services.AddSingleton<ILeaseService, LeaseService>();
        services.AddSingleton<IHardwareIdService, HardwareIdService>();
        services.AddSingleton<IOfflineLeaseStoreService, OfflineLeaseStoreService>();
        services.AddSingleton<IOfflineLeaseVerifier, OfflineLeaseVerifier>();
        services.AddSingleton<IUserProfileCacheService, UserProfileCacheService>();
        services.AddSingleton<IProtectedTimeStateService, ProtectedTimeStateService>();
        services.AddSingleton<IOfflineTimeGuardService, OfflineTimeGuardService>();
        return services;
    }

    /// <summary>平台運行側服務：USB 權限、資料夾選擇、應用更新、URL 開啟、Linux udev 設定。</summary>
    public static IServiceCollection AddSpinePlatform(this IServiceCollection services)
    {
        services.AddSingleton<IFolderPickerService, DesktopFolderPickerService>();
        services.AddSingleton<IAppUpdateService, VelopackAppUpdateService>();
        services.AddSingleton<IUrlOpenerService, UrlOpenerService>();
        services.AddSingleton<ILinuxUdevSetupService, LinuxUdevSetupService>();
        return services;
    }

    /// <summary>ViewModels。</summary>
    public static IServiceCollection AddSpineViewModels(this IServiceCollection services)
    {
        // Singleton view models are built once, and their state persists for the provider's
        // lifetime. Every resolve returns that same instance.
        services.AddSingleton<RootViewModel>();
        // Transient: each resolve builds a fresh LoginViewModel with no carried-over state. A
        // singleton that injects one keeps that single instance for its own lifetime.
        services.AddTransient<LoginViewModel>();
        services.AddTransient<RegisterViewModel>();
        services.AddSingleton<AppUpdateViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<DeviceViewModel>();
        services.AddSingleton<SettingViewModel>();
        services.AddSingleton<DeveloperConsoleViewModel>();

        services.AddSingleton<HandVisualizationViewModel>();
        services.AddSingleton<CalibrationViewModel>();

        // Transient, so each resolve yields a separate glove view model rather than one shared
        // instance.
        services.AddTransient<GloveDeviceViewModel>();
        services.AddTransient<GloveDeviceFeedbackViewModel>();
        return services;
    }
}
