using Spine.Common.Enums;
using Spine.Service.Communication.Osc;
using Spine.Service.Communication.Serial.Parsing;
using Spine.Service.Device;
using Spine.Service.Diagnostics;
using Spine.Service.HandSDK;
using Spine.Store;

namespace Spine.Service.Communication.Serial.Processing;

/// <summary>
/// Takes each parsed frame: stores the battery level, marks valid data and hands Axis FF44/FF45
/// frames to the quaternion handler (health, state machine, hand library, OSC).
/// </summary>
public class SerialDataProcessor : ISerialDataProcessor
{
    private readonly GloveDeviceStore _gloveDeviceStore;
    private readonly AxisQuatHandler _axisQuatHandler;

    public SerialDataProcessor(
        GloveDeviceStore gloveDeviceStore,
        IDeviceHealthMonitor deviceHealthMonitor,
        ILogManager logManager,
        IOscMessageSender oscMessageSender,
        IHandSdkService handSdkService)
    {
        _gloveDeviceStore = gloveDeviceStore;
        _axisQuatHandler = new AxisQuatHandler(gloveDeviceStore, deviceHealthMonitor, logManager,
            oscMessageSender, handSdkService, new QuatChannelHealth(logManager));
    }

    public void ProcessParsedMessage(ParsedMessage message)
    {
        var device = _gloveDeviceStore.GetDeviceByPortName(message.PortName);
        if (device == null) return;

        // FF45 frames carry no battery byte.
        if (message.FrameKind != FrameKind.AxisFF45)
            device.BatteryPercentage = message.Battery;
        _gloveDeviceStore.SetValidDataReceived(message.PortName);

        switch (message.FrameKind)
        {
            case FrameKind.AxisFF44:
            case FrameKind.AxisFF45:
                _axisQuatHandler.ProcessFrame(message);
                break;
            case FrameKind.Atlas:
                // Atlas payloads have no decoder; a whole frame still counts as good data.
                if (device.Fsm.CanFire(GloveDeviceFsm.Trigger.GoodQuat))
                    device.Fsm.Fire(GloveDeviceFsm.Trigger.GoodQuat);
                break;
        }
    }

    public void ClearStateForPort(string portName) => _axisQuatHandler.ClearStateForPort(portName);

    public void ClearAllState() => _axisQuatHandler.ClearAllState();

    public void Dispose()
    {
    }
}
