/*
 * Backs one glove slot (left or right hand), turning a GloveDevice and the hand SDK's per-side
 * transmit profile into bindable properties and commands for connect, ping, feedback and restarts.
 * Assigning GloveDevice detaches the previous device, subscribes to the new one's status and
 * property events, and posts a full property refresh. Device and language events are marshalled
 * onto the UI thread with Dispatcher.UIThread.Post. Initialize(side) sets Side, which the transmit
 * profile properties use to address the SDK. Command availability comes from two cached flags that
 * are updated from the comm status. Dispose detaches every subscription and cancels pings, and a
 * _disposed flag makes most later handlers and posted callbacks return early.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Spine.Common;
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.Service.Calibration;
using Spine.Service.Device;
using Spine.Service.HandSDK;
using Spine.Service.Localization;

namespace Spine.MVVM.ViewModel
{
    /// <summary>
    /// Disposable because it subscribes to the localization service's LanguageChanged event and to
    /// the device's events; until Dispose runs, those publishers keep references to this instance.
    /// </summary>
    public class GloveDeviceViewModel : ViewModelBase, IDisposable
    {
        private readonly IGloveDeviceStateService _gloveDeviceStateService;
        private readonly IGloveDeviceActionService _gloveDeviceActionService;
        private readonly ILocalizationService _localizationService;
        private readonly ICalibrationJsonService _calibrationJsonService;
        /// <summary>
        /// The hand SDK service holds the transmit profile per side; this class keeps no copy, so
        /// the transmit properties always read it live.
        /// </summary>
        private readonly IHandSdkService _handSdkService;

        /// <summary>
        /// Static, so each icon is loaded once and shared by every instance; if AssetLoader.Open
        /// throws here, it surfaces as a type initialization failure the first time the class is
        /// used.
        /// </summary>
        private static readonly Bitmap _atlasGloveIcon = LoadBitmap("avares://Spine/Assets/Images/Atlas_Icon.png");
        private static readonly Bitmap _axisGloveIcon = LoadBitmap("avares://Spine/Assets/Images/Axis_Icon.png");

        /// <summary>
        /// Read directly by the computed properties below, so they always reflect the current
        /// device without going through the setter.
        /// </summary>
        private GloveDevice? _gloveDevice;

        /// <summary>
        /// Raised by FeedbackDevice with the current device and Side; Dispose sets it to null so
        /// subscribers are released.
        /// </summary>
        public event Action<GloveDevice?, HandSide>? RequestOpenFeedback;

        /// <summary>
        /// HasDevice and IsEmpty are always complements; the setter and RefreshDeviceUI raise both
        /// together.
        /// </summary>
        public bool HasDevice => GloveDevice != null;
        public bool IsEmpty => GloveDevice == null;

        public GloveDevice? GloveDevice
        {
            get => _gloveDevice;
            set
            {
                // A disposed instance never subscribes to a new device.
                if (_disposed) return;
                // Reassigning the same instance would otherwise remove and re-add the handlers and
                // post a full refresh for no change.
                if (ReferenceEquals(_gloveDevice, value)) return;

                // The old device is detached before the field changes so its events stop driving
                // this view model; otherwise the device would keep it alive.
                UnsubscribeDevice(_gloveDevice);

                _gloveDevice = value;
                if (_gloveDevice != null)
                {
                    // Subscribes and syncs the command flags from the device's current status.
                    InitializeDevice();
                }
                else
                {
                    // With no device, no subscription is made; the refresh makes the computed
                    // properties fall back to their defaults: UnKnown status, default port text,
                    // Atlas icon, empty battery and serial.
                    RefreshDeviceUI();
                }

                // Raised on the calling thread, in addition to the posted refresh, so bindings see
                // HasDevice and IsEmpty change without waiting for the UI queue.
                OnPropertyChanged(nameof(HasDevice));
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        // ==================================================================
        // UI Properties
        // ==================================================================

        public string GloveTitleText => _gloveDevice?.Kind switch
        {
            DeviceKind.AtlasGlove or DeviceKind.AtlasReceiver => _localizationService.GetString("Glove_Title_Atlas"),
            DeviceKind.AxisGlove or DeviceKind.AxisReceiver => _localizationService.GetString("Glove_Title_Axis"),
            _ => _localizationService.GetString("Glove_Title"),
        };

        /// <summary>
        /// Any kind that is not Axis, including no device (null Kind hits the default arm), shows
        /// the Atlas icon.
        /// </summary>
        public Bitmap GloveIcon => _gloveDevice?.Kind switch
        {
            DeviceKind.AxisGlove or DeviceKind.AxisReceiver => _axisGloveIcon,
            _ => _atlasGloveIcon,
        };

        public string FeedbackButtonText => _localizationService.GetString("Glove_Feedback_Button");

        public string OpenCalibrationText => _localizationService.GetString("HandViz_OpenCalibration");

        /// <summary>
        /// Enabled only while Connected; Connecting, Rebooting, Error and no device all disable it.
        /// </summary>
        public bool IsCalibrationEnabled => DeviceCommStatus == GloveDeviceCommStatus.Connected;

        public string TransmitDataText => _localizationService.GetString("Glove_TransmitData");

        public string TransmitRawText => _localizationService.GetString("Glove_TransmitRaw");

        public string TransmitCalibText => _localizationService.GetString("Glove_TransmitCalibrated");

        /// <summary>
        /// True when the currently selected transmit profile is Calibrated.
        /// Setter applies the change via <c>HandSdkService.SetCalibEnabled</c>.
        /// </summary>
        public bool IsTransmitCalibrated
        {
            // Queried per Side on every read; before Initialize, Side holds the enum's default
            // value.
            get => _handSdkService.IsCalibEnabled(Side);
            set
            {
                // Radio-button style: only a true assignment acts. When the user picks Raw,
                // IsTransmitRaw = true calls SetTransmitCalibrated(false); a false written to this
                // property by the unchecked control returns here and changes nothing.
                if (!value) return;
                SetTransmitCalibrated(true);
            }
        }

        public bool IsTransmitRaw
        {
            // Defined as the complement, so Raw and Calibrated can never both be true.
            get => !IsTransmitCalibrated;
            set
            {
                if (!value) return;
                SetTransmitCalibrated(false);
            }
        }

        /// <summary>
        /// Single mutation path for the transmit profile. Calling with the
        /// current value short-circuits (no SDK call) and only re-notifies the UI.
        /// </summary>
        private void SetTransmitCalibrated(bool calibrated)
        {
            // The short-circuit path still raises notifications, so a control that flipped without
            // a real change snaps back to the SDK's actual value.
            if (_handSdkService.IsCalibEnabled(Side) == calibrated)
            {
                NotifyTransmitDataChanged();
                return;
            }
            _handSdkService.SetCalibEnabled(Side, calibrated);
            NotifyTransmitDataChanged();
        }

        // 48 px wide segment indicator: sits on the Raw slot when calibration is
        // off and slides to the Calibrated slot when on.
        public const double SegmentWidth = 48d;
        /// <summary>
        /// For example, calibrated gives a left margin of 48 and raw gives 0, which moves the
        /// indicator one segment width.
        /// </summary>
        public Thickness SegmentIndicatorMargin => new Thickness(IsTransmitCalibrated ? SegmentWidth : 0, 0, 0, 0);

        private void NotifyTransmitDataChanged()
        {
            OnPropertyChanged(nameof(IsTransmitCalibrated));
            OnPropertyChanged(nameof(IsTransmitRaw));
            OnPropertyChanged(nameof(SegmentIndicatorMargin));
        }

        /// <summary>
        /// The device kinds listed here match those in IsPingSupported; no device yields false.
        /// </summary>
        public bool IsFeedbackSupported => _gloveDevice?.Kind switch
        {
            DeviceKind.AtlasGlove or DeviceKind.AtlasReceiver or DeviceKind.AxisGlove or DeviceKind.AxisReceiver => true,
            _ => false,
        };

        public bool IsPingSupported => _gloveDevice?.Kind switch
        {
            DeviceKind.AtlasGlove or DeviceKind.AtlasReceiver or DeviceKind.AxisGlove or DeviceKind.AxisReceiver => true,
            _ => false,
        };

        /// <summary>
        /// Constant false, so the restart test controls stay hidden even though RefreshDeviceUI
        /// raises it.
        /// </summary>
        public bool IsRestartTestVisible => false;

        // ==================================================================
        // Properties
        // ==================================================================

        public string GloveLabel { get; private set; } = string.Empty;
        /// <summary>
        /// Set only by Initialize.
        /// </summary>
        public HandSide Side { get; private set; }

        /// <summary>
        /// Falls back to localized default text when there is no device or its PortName is null;
        /// the ping maps key on the device's own PortName, not on this string.
        /// </summary>
        public string PortName => _gloveDevice?.PortName
            ?? _localizationService.GetString("Glove_Port_Default");

        /// <summary>
        /// The property pattern { Length: &gt; 0 } fails on both null and an empty string, so
        /// either result from the formatter falls back to the localized default.
        /// </summary>
        public string DisplayPortName =>
            PortNameFormatter.Format(_gloveDevice?.PortName)
            is { Length: > 0 } formatted
                ? formatted
                : _localizationService.GetString("Glove_Port_Default");

        /// <summary>
        /// No device maps to UnKnown, which gives the Connect text and disables calibration.
        /// </summary>
        public GloveDeviceCommStatus DeviceCommStatus
            => _gloveDevice?.DeviceCommStatus ?? GloveDeviceCommStatus.UnKnown;

        /// <summary>
        /// The text names the next action: Connected shows Disconnect, while Disconnected, Error
        /// and any other status share the Connect text.
        /// </summary>
        public string ConnectionStatusText => DeviceCommStatus switch
        {
            GloveDeviceCommStatus.Connecting => _localizationService.GetString("Glove_Button_Connecting"),
            GloveDeviceCommStatus.Connected => _localizationService.GetString("Glove_Button_Disconnect"),
            GloveDeviceCommStatus.Rebooting => _localizationService.GetString("Glove_Button_Reconnecting"),
            GloveDeviceCommStatus.Disconnected => _localizationService.GetString("Glove_Button_Connect"),
            GloveDeviceCommStatus.Error => _localizationService.GetString("Glove_Button_Connect"),
            _ => _localizationService.GetString("Glove_Button_Connect"),
        };

        public string BatteryPercentageText => _gloveDevice?.BatteryPercentageText ?? string.Empty;

        /// <summary>
        /// Defaults to 0 when there is no device; pair with HasBatteryInfo to tell a real zero from
        /// no data.
        /// </summary>
        public int BatteryPercentage => _gloveDevice?.BatteryPercentage ?? 0;

        public bool HasBatteryInfo => _gloveDevice?.HasBatteryInfo ?? false;

        public string GloveSerialNumber => _gloveDevice?.GloveSerialNumber ?? string.Empty;

        // ==================================================================
        // Commands
        // ==================================================================

        public IRelayCommand ToggleConnectionCommand { get; }
        /// <summary>
        /// MuxRestartDeviceCommand and RestartDeviceCommand share this command's CanPingDevice
        /// predicate, so all three are enabled together.
        /// </summary>
        public IAsyncRelayCommand PingDeviceCommand { get; }
        public IRelayCommand FeedbackDeviceCommand { get; }
        public IRelayCommand MuxRestartDeviceCommand { get; }
        public IRelayCommand RestartDeviceCommand { get; }

        // ==================================================================
        // Private state for command execution
        // ==================================================================

        private readonly ConcurrentDictionary<string, byte> _pingInProgress = new();
        /// <summary>
        /// Holds the token source of each port's running ping so that a disconnect or Dispose can
        /// cancel it; CancelPing removes, cancels and disposes the entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _pingCtsMap = new();
        /// <summary>
        /// Cached so CanExecute needs no device access; updated only in OnDeviceCommStatusChanged,
        /// which posts NotifyCanExecuteChanged whenever a flag flips.
        /// </summary>
        private bool _canPingDevice;
        private bool _canFeedbackDevice;

        // ==================================================================
        // Constructor
        // ==================================================================

        public GloveDeviceViewModel(
            IGloveDeviceStateService gloveDeviceStateService,
            IGloveDeviceActionService gloveDeviceActionService,
            ILocalizationService localizationService,
            ICalibrationJsonService calibrationJsonService,
            IHandSdkService handSdkService)
        {
            _gloveDeviceStateService = gloveDeviceStateService;
            _gloveDeviceActionService = gloveDeviceActionService;
            _localizationService = localizationService;
            _calibrationJsonService = calibrationJsonService;
            _handSdkService = handSdkService;

            // Undone in Dispose; until then the localization service references this instance.
            _localizationService.LanguageChanged += OnLanguageChanged;

            // The toggle has no CanExecute predicate, so it stays clickable in every state and
            // guards inside ToggleConnection.
            ToggleConnectionCommand = new RelayCommand<object>(ToggleConnection);
            PingDeviceCommand = new AsyncRelayCommand<object>(PingDeviceAsync, CanPingDevice);
            FeedbackDeviceCommand = new RelayCommand<object>(FeedbackDevice, CanFeedbackDevice);
            MuxRestartDeviceCommand = new RelayCommand<object>(MuxRestartDevice, CanPingDevice);
            RestartDeviceCommand = new RelayCommand<object>(RestartDevice, CanPingDevice);
        }

        /// <summary>
        /// Initializes side and UI bindings only — no device subscriptions.
        /// </summary>
        public void Initialize(HandSide side)
        {
            // A disposed instance ignores initialization.
            if (_disposed) return;
            Side = side;
            // The label is fixed text, not looked up through the localization service, so language
            // changes do not alter it.
            GloveLabel = side == HandSide.Left ? "Left Glove" : "Right Glove";
            // Side may have changed, so the transmit properties must re-read the SDK for the new
            // side.
            NotifyTransmitDataChanged();
            RefreshDeviceUI();
        }

        private void OnLanguageChanged() => RefreshLocalizedTexts();

        private void RefreshLocalizedTexts()
        {
            // Posting keeps the notifications on the UI thread whatever thread raised
            // LanguageChanged.
            Dispatcher.UIThread.Post(() =>
            {
                // Checked inside the callback because Dispose can run between Post and execution.
                if (_disposed) return;
                OnPropertyChanged(nameof(GloveTitleText));
                OnPropertyChanged(nameof(FeedbackButtonText));
                OnPropertyChanged(nameof(OpenCalibrationText));
                OnPropertyChanged(nameof(TransmitDataText));
                OnPropertyChanged(nameof(TransmitRawText));
                OnPropertyChanged(nameof(TransmitCalibText));
                OnPropertyChanged(nameof(PortName));
                OnPropertyChanged(nameof(DisplayPortName));
                OnPropertyChanged(nameof(ConnectionStatusText));
            });
        }

        private void InitializeDevice()
        {
            // Subscribes first, then pushes the current status through OnDeviceCommStatusChanged
            // so the command flags match a device that is already Connected without waiting for
            // its next status event.
            if (_gloveDevice == null || _disposed) return;

            // Subscribe to device events
            _gloveDevice.DeviceCommStatusChanged += OnDeviceCommStatusChanged;
            _gloveDevice.PropertyChanged += OnGloveDevicePropertyChanged;

            // Reflect current state
            OnDeviceCommStatusChanged(_gloveDevice.DeviceCommStatus);

            RefreshDeviceUI();
        }

        private void UnsubscribeDevice(GloveDevice? device)
        {
            if (device == null) return;
            // Removing a handler that was never added does nothing, so this is also harmless for a
            // device that was never subscribed.
            device.DeviceCommStatusChanged -= OnDeviceCommStatusChanged;
            device.PropertyChanged -= OnGloveDevicePropertyChanged;
        }

        private void OnDeviceCommStatusChanged(GloveDeviceCommStatus commStatus)
        {
            if (_disposed) return;

            // Ping, restarts and feedback all require exactly Connected.
            bool canPing = commStatus == GloveDeviceCommStatus.Connected;
            bool canFeedback = commStatus == GloveDeviceCommStatus.Connected;

            // Notifications are posted only when a flag flips: Connecting to Connected turns false
            // to true and posts, while repeated Connected events post nothing.
            if (_canPingDevice != canPing)
            {
                _canPingDevice = canPing;
                // The flag is written on the calling thread before the post, so CanExecute on the
                // UI thread already reads the new value.
                Dispatcher.UIThread.Post(() =>
                {
                    PingDeviceCommand.NotifyCanExecuteChanged();
                    MuxRestartDeviceCommand.NotifyCanExecuteChanged();
                    RestartDeviceCommand.NotifyCanExecuteChanged();
                });
            }

            if (_canFeedbackDevice != canFeedback)
            {
                _canFeedbackDevice = canFeedback;
                Dispatcher.UIThread.Post(() => FeedbackDeviceCommand.NotifyCanExecuteChanged());
            }

            RefreshDeviceUI();
        }

        private void OnGloveDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_disposed) return;
            // Any of these five device properties re-raises the three battery properties; this
            // view model exposes no IsConnected or IsValidDataReceived of its own.
            if (e.PropertyName == nameof(GloveDevice.BatteryPercentage)
                || e.PropertyName == nameof(GloveDevice.BatteryPercentageText)
                || e.PropertyName == nameof(GloveDevice.HasBatteryInfo)
                || e.PropertyName == nameof(GloveDevice.IsConnected)
                || e.PropertyName == nameof(GloveDevice.IsValidDataReceived))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (_disposed) return;
                    OnPropertyChanged(nameof(BatteryPercentage));
                    OnPropertyChanged(nameof(BatteryPercentageText));
                    OnPropertyChanged(nameof(HasBatteryInfo));
                });
            }

            if (e.PropertyName == nameof(GloveDevice.GloveSerialNumber))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (_disposed) return;
                    OnPropertyChanged(nameof(GloveSerialNumber));
                });
            }

            // The device's button text change is mapped to ConnectionStatusText, which is computed
            // here from DeviceCommStatus rather than copied from the device.
            if (e.PropertyName == nameof(GloveDevice.ConnectButtonText))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (_disposed) return;
                    OnPropertyChanged(nameof(ConnectionStatusText));
                });
            }
        }

        private void RefreshDeviceUI()
        {
            if (_disposed) return;

            // The whole refresh is posted as one batch; the inner check covers a Dispose that
            // lands before the batch runs.
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed) return;
                OnPropertyChanged(nameof(PortName));
                OnPropertyChanged(nameof(DisplayPortName));
                OnPropertyChanged(nameof(DeviceCommStatus));
                OnPropertyChanged(nameof(ConnectionStatusText));
                OnPropertyChanged(nameof(BatteryPercentageText));
                OnPropertyChanged(nameof(BatteryPercentage));
                OnPropertyChanged(nameof(HasBatteryInfo));
                OnPropertyChanged(nameof(HasDevice));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(GloveTitleText));
                OnPropertyChanged(nameof(GloveIcon));
                OnPropertyChanged(nameof(FeedbackButtonText));
                OnPropertyChanged(nameof(IsFeedbackSupported));
                OnPropertyChanged(nameof(IsPingSupported));
                OnPropertyChanged(nameof(IsRestartTestVisible));
                OnPropertyChanged(nameof(IsCalibrationEnabled));
                OnPropertyChanged(nameof(GloveSerialNumber));
            });
        }

        // ==================================================================
        // Command implementations
        // ==================================================================

        private void CancelPing(string portName)
        {
            // TryRemove lets only one caller obtain a given token source, so it is cancelled and
            // disposed once; exceptions from Cancel are ignored and Dispose runs regardless.
            if (_pingCtsMap.TryRemove(portName, out var cts))
            {
                try { cts.Cancel(); } catch { }
                finally { cts.Dispose(); }
            }
            // Removing the in-progress marker lets a new ping start on this port.
            _pingInProgress.TryRemove(portName, out _);
        }

        private void CancelAllPings()
        {
            // ConcurrentDictionary.Keys returns a snapshot, so CancelPing can remove entries while
            // this loop runs.
            foreach (var portName in _pingCtsMap.Keys)
                CancelPing(portName);
            // Also clears markers for ports that had no token source stored.
            _pingInProgress.Clear();
        }

        private void ToggleConnection(object? _)
        {
            if (_disposed || _gloveDevice == null) return;

            // Sampled before the toggle, so the steps after it know whether this was a disconnect
            // or a connect.
            var wasConnected = _gloveDevice.DeviceCommStatus == GloveDeviceCommStatus.Connected;

            if (wasConnected)
            {
                // Before disconnecting, any ping on this port is cancelled and finger vibration is
                // switched off; a failure to turn off vibration is ignored so the disconnect still
                // proceeds.
                CancelPing(_gloveDevice.PortName);

                try { _gloveDeviceActionService.TurnOffAllFingerVibration(_gloveDevice); }
                catch { }
            }

            _gloveDeviceStateService.ToggleConnection(_gloveDevice);

            if (!wasConnected)
            {
                // After a connect request, calibration for this side loads in the background; the
                // task is not awaited, so its exceptions are not observed here and the refresh
                // does not wait for it.
                _ = _calibrationJsonService.LoadAsync(Side);
            }

            RefreshDeviceUI();
        }

        private async Task PingDeviceAsync(object? _)
        {
            if (_disposed || _gloveDevice == null) return;

            string port = _gloveDevice.PortName;
            if (!_pingInProgress.TryAdd(port, 0))
                return;

            CancelPing(port);
            var cts = new CancellationTokenSource();
            // Stored per port so ToggleConnection and Dispose can cancel this ping while it runs.
            _pingCtsMap[port] = cts;

            try
            {
                // Every exception, cancellation included, is swallowed, so the async command never
                // ends in a faulted state.
                await _gloveDeviceActionService.PingDeviceAsync(_gloveDevice, 1, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // cancelled, swallow
            }
            catch
            {
            }
            finally
            {
                // Whether the ping finished, failed or was cancelled, this removes and disposes
                // the port's token source and clears its marker.
                CancelPing(port);
            }
        }

        private void FeedbackDevice(object? _)
        {
            if (_disposed || _gloveDevice == null) return;
            // Only hands the device and side to the subscriber; no device action happens here.
            RequestOpenFeedback?.Invoke(_gloveDevice, Side);
        }

        private void MuxRestartDevice(object? _)
        {
            if (_disposed || _gloveDevice == null) return;
            // Reachable through the command only while Connected, because it uses the
            // CanPingDevice predicate.
            _gloveDeviceActionService.SendMuxRestart(_gloveDevice);
        }

        private void RestartDevice(object? _)
        {
            if (_disposed || _gloveDevice == null) return;
            _gloveDeviceActionService.SendRestart(_gloveDevice);
        }

        /// <summary>
        /// Also returns false after Dispose, which disables the ping and restart commands.
        /// </summary>
        private bool CanPingDevice(object? _)
            => !_disposed && _canPingDevice;

        private bool CanFeedbackDevice(object? _)
            => !_disposed && _canFeedbackDevice;

        private static Bitmap LoadBitmap(string uri)
        {
            // The using declaration closes the asset stream when the method returns, after the
            // Bitmap has been built from it.
            using var stream = AssetLoader.Open(new Uri(uri));
            return new Bitmap(stream);
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            // Set first so handlers and posted callbacks that are already queued see the instance
            // as disposed.
            _disposed = true;

            _localizationService.LanguageChanged -= OnLanguageChanged;

            // The device reference stays in the field, but the GloveDevice setter now returns
            // early, so it can no longer be replaced.
            UnsubscribeDevice(_gloveDevice);
            CancelAllPings();

            // Drops all feedback subscribers so they no longer reference this instance.
            RequestOpenFeedback = null;
        }

        // ==================================================================
        // Private fields
        // ==================================================================

        private bool _disposed;
    }
}
