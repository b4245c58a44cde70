using Spine.Common.Enums;

namespace Spine.Service.Communication.Serial;

/// <summary>
/// A serial port found by an enumerator and the kind of device behind it.
/// </summary>
public record DetectedDevicePort(string PortName, DeviceKind Kind);
