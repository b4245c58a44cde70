/*
 * Keeps a glove's connection in step across three places: the device's FSM, the device object
 * itself and the serial port manager. Connect and Disconnect update all three and clear
 * per-session device data. The vibration methods only change fields on the device. A settable
 * IsConnectBlocked flag makes Connect do nothing.
 */
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.Service.Communication.Serial;

namespace Spine.Service.Device;

public class GloveDeviceStateService : IGloveDeviceStateService
{
    private readonly ISerialPortManager _serialPortManager;

    public GloveDeviceStateService(ISerialPortManager serialPortManager)
    {
        _serialPortManager = serialPortManager;
    }

    public bool IsConnectBlocked { get; set; }

    public void Connect(GloveDevice device)
    {
        // While blocked, nothing changes: neither the FSM, the device nor the port. A toggle from
        // Error then leaves the device disconnected.
        if (IsConnectBlocked) return;
        device.Fsm.Fire(GloveDeviceFsm.Trigger.Connect);
        device.Connect();

        _serialPortManager.Connect(device.PortName);

        // These are reset after the port opens, so the new session starts with no valid-data flag
        // and fresh battery info.
        device.IsValidDataReceived = false;
        device.ResetBatteryInfo();
    }

    public void Disconnect(GloveDevice device)
    {
        device.Fsm.Fire(GloveDeviceFsm.Trigger.Disconnect);
        _serialPortManager.Disconnect(device.PortName);
        device.ResetRuntimeState();
    }

    public void ToggleConnection(GloveDevice device)
    {
        // Error is checked before IsConnected, so a faulted device gets a full disconnect and
        // reconnect whatever its connected flag says.
        if (device.Fsm.CurrentState == GloveDeviceFsm.State.Error)
        {
            Disconnect(device);
            Connect(device);
            return;
        }

        if (device.IsConnected)
            Disconnect(device);
        else
            Connect(device);
    }

    /// <summary>
    /// Only the device's command state changes here; no command goes to the port.
    /// </summary>
    public void StartVibration(GloveDevice device)
    {
        device.DeviceCommandType = GloveDeviceCommandType.Client_Vibrate;
    }

    public void StopVibration(GloveDevice device)
    {
        device.DeviceCommandType = GloveDeviceCommandType.None;
    }

    public void SetVibration(GloveDevice device, Finger finger, int strength)
    {
        device.VibrationProfile.SetStrength(finger, strength);
    }

    public bool IsConnected(GloveDevice device)
    {
        return device.IsConnected;
    }
}
