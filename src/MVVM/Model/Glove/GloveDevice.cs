using System;
using Spine.Common.Enums;
using Spine.Service.Device;
using Spine.Service.Diagnostics;
using Spine.Service.Communication.Serial;
using Spine.Transport.Interface;
using System.ComponentModel;
using Avalonia.Threading;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace Spine.MVVM.Model.Glove;

/// <summary>
/// Atlas 장갑 장치 | Atlas glove device
/// </summary>
public class GloveDevice : INotifyPropertyChanged, IDisposable
{
    public GloveDeviceFsm Fsm { get; }

    public GloveDevice(string portName, DeviceKind kind, ILogManager logManager, ISerialPortManager serialPortManager, IGloveDeviceActionService gloveDeviceActionService)
    {
        PortName = portName;
        Kind = kind;
        // PortName and Kind are assigned first, so the state machine already sees them if it
        // reads them while being built.
        Fsm = new GloveDeviceFsm(this, logManager, serialPortManager, gloveDeviceActionService);
    }

    // 포트 이름 | Port name
    public string PortName { get; set; } = "";

    // 장치 종류 | Device kind
    public DeviceKind Kind { get; }

    // 손가락별 피드백 세기 (Finger 순서) | Feedback level per finger, indexed by (int)Finger
    public int[] FeedbackLevels { get; } = new int[5];

    // 연결 상태 | Connection state
    private bool _isConnected;
    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            if (_isConnected != value)
            {
                _isConnected = value;
                // The field changes at once on the calling thread, but the notifications are
                // queued to the UI thread, so bindings see the change later. ConnectButtonText
                // and both battery members derive from this flag and are raised with it.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(IsConnected));
                    OnPropertyChanged(nameof(ConnectButtonText));
                    OnPropertyChanged(nameof(HasBatteryInfo));
                    OnPropertyChanged(nameof(BatteryPercentageText));

                    // 장치 정보 변경 이벤트 호출 | Call the device information update event
                    GloveDevicePropChanged?.Invoke();
                });
            }
        }
    }

    private bool _isValidDataReceived;
    public bool IsValidDataReceived
    {
        get => _isValidDataReceived;
        set
        {
            if (_isValidDataReceived != value)
            {
                _isValidDataReceived = value;
                // Unlike IsConnected, this does not fire GloveDevicePropChanged.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(IsValidDataReceived));
                    OnPropertyChanged(nameof(HasBatteryInfo));
                    OnPropertyChanged(nameof(BatteryPercentageText));
                });
            }
        }
    }

    // 장치 명령 타입 | Device command type
    private GloveDeviceCommandType _deviceCommandType;
    public GloveDeviceCommandType DeviceCommandType
    {
        get => _deviceCommandType;
        set
        {
            if (_deviceCommandType != value)
            {
                _deviceCommandType = value;
                // Unlike most setters here, this is raised synchronously on the calling thread,
                // not posted to the UI thread.
                OnPropertyChanged(nameof(DeviceCommandType));
            }
        }
    }

    // 장치 통신 상태 | Device communication state
    private GloveDeviceCommStatus _deviceCommStatus;
    public GloveDeviceCommStatus DeviceCommStatus
    {
        get => _deviceCommStatus;
        set
        {
            if (_deviceCommStatus != value)
            {
                _deviceCommStatus = value;

                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(DeviceCommStatus));
                    // Reports the status this change set, so two quick changes reach the listener
                    // in order.
                    DeviceCommStatusChanged?.Invoke(value);
                });
            }
        }
    }

    // 클라이언트 통신 상태 | Client communication state
    private ClientCommStatus _clientCommStatus;
    public ClientCommStatus ClientCommStatus
    {
        get => _clientCommStatus;
        set
        {
            if (_clientCommStatus != value)
            {
                _clientCommStatus = value;
                // Also raised synchronously on the calling thread.
                OnPropertyChanged(nameof(ClientCommStatus));
            }
        }
    }

    // 진동 설정 | Vibration profile
    private VibrationProfile _vibrationProfile = new();
    public VibrationProfile VibrationProfile
    {
        get => _vibrationProfile;
        set
        {
            // Compared by reference: assigning a new profile with equal contents still notifies,
            // while editing the current profile in place does not.
            if (!ReferenceEquals(_vibrationProfile, value))
            {
                _vibrationProfile = value;
                OnPropertyChanged(nameof(VibrationProfile));
            }
        }
    }

    // 배터리 잔량 | Battery percentage
    private int _batteryPercentage;
    public int BatteryPercentage
    {
        get => _batteryPercentage;
        set
        {
            // No range check is done here. Whatever value arrives is shown as is, e.g. 75 displays
            // as "75%".
            if (_batteryPercentage != value)
            {
                _batteryPercentage = value;

                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(BatteryPercentage));
                    OnPropertyChanged(nameof(BatteryPercentageText));
                    OnPropertyChanged(nameof(HasBatteryInfo));
                });
            }
        }
    }

    // 펌웨어 버전 (Glove) | Firmware version (Glove)
    private string? _gloveFirmwareVersion;
    public string? GloveFirmwareVersion
    {
        get => _gloveFirmwareVersion;
        set
        {
            if (_gloveFirmwareVersion != value)
            {
                _gloveFirmwareVersion = value;
                Dispatcher.UIThread.InvokeAsync(() => OnPropertyChanged(nameof(GloveFirmwareVersion)));
            }
        }
    }

    // 펌웨어 업데이트 필요 여부 | Firmware update needed flag
    private bool? _firmwareUpdateNeeded;
    public bool? FirmwareUpdateNeeded
    {
        get => _firmwareUpdateNeeded;
        set
        {
            // Null means not yet known and is distinct from false. ResetRuntimeState returns it to
            // null.
            if (_firmwareUpdateNeeded != value)
            {
                _firmwareUpdateNeeded = value;
                Dispatcher.UIThread.InvokeAsync(() => OnPropertyChanged(nameof(FirmwareUpdateNeeded)));
            }
        }
    }

    // 펌웨어 최신 버전 | Latest firmware version
    private string? _latestFirmwareVersion;
    public string? LatestFirmwareVersion
    {
        get => _latestFirmwareVersion;
        set
        {
            if (_latestFirmwareVersion != value)
            {
                _latestFirmwareVersion = value;
                Dispatcher.UIThread.InvokeAsync(() => OnPropertyChanged(nameof(LatestFirmwareVersion)));
            }
        }
    }

    // 펌웨어 조회 중 | Firmware querying
    private bool _isFirmwareQuerying;
    public bool IsFirmwareQuerying
    {
        get => _isFirmwareQuerying;
        set
        {
            if (_isFirmwareQuerying != value)
            {
                _isFirmwareQuerying = value;
                Dispatcher.UIThread.InvokeAsync(() => OnPropertyChanged(nameof(IsFirmwareQuerying)));
            }
        }
    }

    // 펌웨어 버전 (Receiver) | Firmware version (Receiver)
    private string? _receiverFirmwareVersion;
    public string? ReceiverFirmwareVersion
    {
        get => _receiverFirmwareVersion;
        set
        {
            if (_receiverFirmwareVersion != value)
            {
                _receiverFirmwareVersion = value;
                Dispatcher.UIThread.InvokeAsync(() => OnPropertyChanged(nameof(ReceiverFirmwareVersion)));
            }
        }
    }

    // 시리얼 번호 (Glove) | Serial number (Glove)
    private string? _gloveSerialNumber;
    public string? GloveSerialNumber
    {
        get => _gloveSerialNumber;
        set
        {
            if (_gloveSerialNumber != value)
            {
                _gloveSerialNumber = value;
                Dispatcher.UIThread.InvokeAsync(() => OnPropertyChanged(nameof(GloveSerialNumber)));
            }
        }
    }

    // 시리얼 번호 (Receiver) | Serial number (Receiver)
    private string? _receiverSerialNumber;
    public string? ReceiverSerialNumber
    {
        get => _receiverSerialNumber;
        set
        {
            if (_receiverSerialNumber != value)
            {
                _receiverSerialNumber = value;
                Dispatcher.UIThread.InvokeAsync(() => OnPropertyChanged(nameof(ReceiverSerialNumber)));
            }
        }
    }

    /// <summary>
    /// Always true, so BatteryPercentageText always yields a percentage, "0%" right after a
    /// disconnect or reset.
    /// </summary>
    public bool HasBatteryInfo => true;

    public void Connect()
    {
        IsConnected = true;
    }

    /// <summary>
    /// Clears only the connection, the valid-data flag and the battery. Firmware versions, serial
    /// numbers and status enums keep their values, unlike ResetRuntimeState.
    /// </summary>
    public void Disconnect()
    {
        IsConnected = false;
        IsValidDataReceived = false;
        ResetBatteryInfo();
    }

    public string BatteryPercentageText
    {
        get
        {
            if (!HasBatteryInfo)
            {
                return string.Empty;
            }
            return $"{BatteryPercentage}%";
        }
    }

    /// <summary>
    /// Returns the action label, not the state: the disconnect label while connected, the connect
    /// label otherwise.
    /// </summary>
    public string ConnectButtonText => IsConnected ? "연결 해제" : "연결";

    public void ResetBatteryInfo()
    {
        BatteryPercentage = 0;
    }

    /// <summary>
    /// Returns every runtime field to its initial value, including firmware and serial data.
    /// </summary>
    public void ResetRuntimeState()
    {
        IsConnected = false;
        IsValidDataReceived = false;
        BatteryPercentage = 0;
        DeviceCommandType = GloveDeviceCommandType.UnKnown;
        DeviceCommStatus = GloveDeviceCommStatus.Disconnected;
        ClientCommStatus = ClientCommStatus.Idle;
        // A fresh instance always differs by reference, so this always notifies.
        VibrationProfile = new VibrationProfile();
        GloveFirmwareVersion = null;
        ReceiverFirmwareVersion = null;
        GloveSerialNumber = null;
        ReceiverSerialNumber = null;
        IsFirmwareQuerying = false;
        FirmwareUpdateNeeded = null;
        LatestFirmwareVersion = null;
        // Setters notify only on a real change, so this block raises the derived texts and the
        // device callback even when every field was already at its default.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(HasBatteryInfo));
            OnPropertyChanged(nameof(BatteryPercentageText));
            OnPropertyChanged(nameof(ConnectButtonText));
            GloveDevicePropChanged?.Invoke();
        });
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        // Raised on whichever thread calls it. The setters that need the UI thread post this call
        // through the dispatcher.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // 장치 통신 상태가 바뀌면 ViewModel에게 Action으로 알림 | Notify ViewModel via Action when DeviceCommStatus changes
    public Action<GloveDeviceCommStatus>? DeviceCommStatusChanged { get; set; }

    // Atlas 장치 속성이 바뀌면 ViewModel에게 Action으로 알림 | Notify ViewModel via Action when AtlasDevice properties change
    public Action? GloveDevicePropChanged { get; set; }

    /// <summary>
    /// Detaches the ViewModel callbacks. Calls already queued on the UI thread read the callbacks
    /// when they run, so after this they skip them.
    /// </summary>
    public void Clear()
    {
        DeviceCommStatusChanged = null;
        GloveDevicePropChanged = null;
    }

    public override string ToString()
    {
        return
            $"PortName: {PortName}, " +
            $"Description: {Description}, " +
            $"BatteryPercentage: {BatteryPercentage}, " +
            $"IsConnected: {IsConnected}";
    }

    public void Dispose()
    {
        // Releases only the state machine. The callbacks stay attached until Clear is called.
        Fsm?.Dispose();
    }
    #region Bluetooth Port
    // 포트 설명 | Port description
    public string Description { get; set; } = "";
    #endregion Bluetooth Port
}
