/*
 * Lists the serial ports on Linux that belong to known USB devices. It scans /sys/class/tty for
 * ttyACM and ttyUSB nodes and follows each node's link into the sysfs device tree. It then walks
 * up that tree to the first ancestor whose idVendor and idProduct match a known pair. Each match
 * becomes a /dev port with its DeviceKind. On other operating systems the result is an empty list.
 */
using Spine.Common.Enums;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Spine.Service.Communication.Serial;

public sealed class LinuxSerialPortEnumerator : ISerialPortEnumerator
{
    /// <summary>
    /// Vendor and product IDs are uppercase hex, compared by suffix against the uppercased sysfs
    /// text, so they must stay uppercase.
    /// </summary>
    private static readonly (string Vid, string Pid, DeviceKind Kind)[] KnownDevices =
    [
        ("04D8", "E4FC", DeviceKind.AtlasGlove),
        ("04D8", "E455", DeviceKind.AtlasReceiver),
        ("0483", "5740", DeviceKind.AxisGlove),
        ("2FE3", "0002", DeviceKind.AxisReceiver),
    ];

    public IReadOnlyList<DetectedDevicePort> GetDevicePorts()
    {
        var ports = new List<DetectedDevicePort>();

        if (!OperatingSystem.IsLinux())
        {
            return ports;
        }

        var tty = Directory.GetDirectories("/sys/class/tty/", "ttyACM*")
            .Concat(Directory.GetDirectories("/sys/class/tty/", "ttyUSB*"));
        
        foreach (var ttyNode in tty)
        {
            var ttyName = Path.GetFileName(ttyNode);
            // A node that is not a link resolves to null and is walked from its own path.
            var devicePath = Directory.ResolveLinkTarget(ttyNode, returnFinalTarget: true)?.FullName ?? ttyNode;

            // Path.GetDirectoryName of the root returns null, so the loop ends at the root or on
            // an empty path. A non-matching ID pair does not stop the walk, so higher ancestors
            // are still checked.
            for (var dir = devicePath;
                 !string.IsNullOrEmpty(dir) && dir != "/";
                 dir = Path.GetDirectoryName(dir))
            {
                var vidFile = Path.Combine(dir, "idVendor");
                var pidFile = Path.Combine(dir, "idProduct");

                if (!File.Exists(vidFile) ||
                    !File.Exists(pidFile))
                {
                    continue;
                }

                var vid = File.ReadAllText(vidFile).Trim().ToUpperInvariant();
                var pid = File.ReadAllText(pidFile).Trim().ToUpperInvariant();

                // If nothing matches, FirstOrDefault returns a default tuple whose Kind is the
                // zero value of DeviceKind. That is what the Unknown test below catches.
                var match = KnownDevices.FirstOrDefault(k =>
                    vid.EndsWith(k.Vid) &&
                    pid.EndsWith(k.Pid));

                if (match.Kind != DeviceKind.Unknown)
                {
                    ports.Add(new DetectedDevicePort("/dev/" + ttyName, match.Kind));
                    break;
                }
            }
        }

        // dedupe
        return ports
            .GroupBy(p => p.PortName)
            .Select(g => g.First())
            .OrderBy(p => p.PortName)
            .ToList();
    }
}
