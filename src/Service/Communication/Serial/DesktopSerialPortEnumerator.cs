using Spine.Common.Enums;

namespace Spine.Service.Communication.Serial;

/// <summary>
/// Lists glove ports on the desktop: on Linux through sysfs (LinuxSerialPortEnumerator), plus the
/// ports named in SPINE_EXTRA_PORTS ("path=Kind" entries separated by ';' or ',', e.g.
/// "/dev/pts/3=AxisGlove"), which are listed while the path exists. That is how a stand-in on a
/// pseudo-terminal, which has no USB IDs, is seen.
/// </summary>
public sealed class DesktopSerialPortEnumerator : ISerialPortEnumerator
{
    public const string ExtraPortsVariable = "SPINE_EXTRA_PORTS";

    private readonly LinuxSerialPortEnumerator _linuxSerialPortEnumerator = new();

    public IReadOnlyList<DetectedDevicePort> GetDevicePorts()
    {
        var ports = new List<DetectedDevicePort>(_linuxSerialPortEnumerator.GetDevicePorts());

        var extra = Environment.GetEnvironmentVariable(ExtraPortsVariable) ?? "";
        foreach (var entry in extra.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = entry.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2 &&
                Enum.TryParse<DeviceKind>(parts[1], ignoreCase: true, out var kind) &&
                File.Exists(parts[0]))
            {
                ports.Add(new DetectedDevicePort(parts[0], kind));
            }
        }

        // One entry per port: the store keys its devices by port name.
        return ports
            .GroupBy(p => p.PortName)
            .Select(g => g.First())
            .ToList();
    }
}
