using System;
using System.IO;

namespace Spine.Common;

/// <summary>
/// Normalises per-platform raw serial port names into a short,
/// human-readable form suitable for UI display.
///
/// Examples:
///   Linux USB   "USB:VVVV:PPPP:SERIAL:/sys/.../1-1.2.3:1.0/ttyACM0"  →  "USB /1-1.2.3:1.0/ttyACM0"
///   Linux direct "/dev/ttyUSB0"                                      →  "ttyUSB0"
///   macOS        "/dev/cu.usbmodem-001"                              →  "cu.usbmodem-001"
/// </summary>
public static class PortNameFormatter
{
    /// <summary>
    /// Returns a short display name for the raw COM port string.
    /// </summary>
    public static string Format(string rawPortName)
    {
        // Null and empty both yield an empty string.
        if (string.IsNullOrEmpty(rawPortName))
            return string.Empty;

        // Linux enriched USB port: "USB:VVVV:PPPP:SERIAL:/sys/devices/.../1-1.2.3:1.0/ttyXXX"
        // Show the parent sysfs segment and the device name; otherwise just "USB".
        if (rawPortName.StartsWith("USB:", StringComparison.OrdinalIgnoreCase))
        {
            // Limit of 5 keeps the colons inside the sysfs path together in the last part.
            var parts = rawPortName.Split(':', 5);
            if (parts.Length == 5)
            {
                string devnode = parts[4]; // "/sys/devices/.../1-1.2.3:1.0/ttyXXX"
                int slash = devnode.LastIndexOf('/');
                // A slash at index 0 or none means no parent directory, so only "USB" is shown.
                if (slash > 0)
                {
                    string last = devnode[(slash + 1)..];  // ttyXXX
                    // TrimEnd tolerates doubled slashes before the device name.
                    string parent = devnode[..slash].TrimEnd('/');
                    int parentSlash = parent.LastIndexOf('/');
                    if (parentSlash >= 0)
                    {
                        string bus = parent[(parentSlash + 1)..]; // 1-1.2.3:1.0
                        return $"USB /{bus}/{last}";
                    }
                }
            }

            // Any USB-prefixed name not matching the expected shape falls back to plain "USB".
            return "USB";
        }

        // Linux and macOS direct access: strip directory, keep filename only.
        if (rawPortName.StartsWith("/dev/", StringComparison.OrdinalIgnoreCase))
        {
            // "/dev/ttyUSB0" yields "ttyUSB0".
            return Path.GetFileName(rawPortName); // ttyUSB0, ttyACM0, cu.usbmodem-001
        }

        // Windows raw port name — return unchanged.
        return rawPortName;
    }
}
