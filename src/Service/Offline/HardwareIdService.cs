using System.Security.Cryptography;
using System.Text;

namespace Spine.Service.Offline;

/// <summary>
/// SHA-256 (lower-case hex) of the OS machine id: /etc/machine-id on Linux, the machine GUID on
/// Windows, the machine name where neither can be read.
/// </summary>
public class HardwareIdService : IHardwareIdService
{
    public string GetHardwareId()
    {
        var raw = ReadMachineId();
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = Environment.MachineName;
        }

        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw.Trim())));
    }

    private static string? ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        return File.ReadAllText(path);
                    }
                }
            }

            if (OperatingSystem.IsWindows())
            {
                return Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            }
        }
        catch { }

        return null;
    }
}
