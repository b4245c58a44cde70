/*
 * Decides whether the rules file is needed and installs it. The check returns false off Linux,
 * when the /lib copy exists, or when the /etc copy already holds the expected ids. The install
 * writes the rules into a temporary directory, then runs one pkexec shell script that copies the
 * file in with mode 0644 and has udev reload and re-trigger tty devices.
 */
using System.Diagnostics;

namespace Spine.Service.Device;

/// <summary>
/// Installs udev rules on Linux so the app can open CDC USB serial devices without root.
/// Rules grant MODE 0666 and TAG+="uaccess". Writing /etc/udev/rules.d requires root,
/// so the install runs via pkexec (graphical polkit prompt).
/// </summary>
public class LinuxUdevSetupService : ILinuxUdevSetupService
{
    private const string EtcRulesPath = "/etc/udev/rules.d/99-spine.rules";
    private const string LibRulesPath = "/lib/udev/rules.d/99-spine.rules";

    /// <summary>
    /// Each line matches tty devices by one vendor and product id pair from the string.
    /// </summary>
    private const string RulesContent =
        "SUBSYSTEM==\"tty\", ATTRS{idVendor}==\"04d8\", ATTRS{idProduct}==\"e4fc\", MODE=\"0666\", TAG+=\"uaccess\"\n" +
        "SUBSYSTEM==\"tty\", ATTRS{idVendor}==\"04d8\", ATTRS{idProduct}==\"e455\", MODE=\"0666\", TAG+=\"uaccess\"\n" +
        "SUBSYSTEM==\"tty\", ATTRS{idVendor}==\"0483\", ATTRS{idProduct}==\"5740\", MODE=\"0666\", TAG+=\"uaccess\"\n" +
        "SUBSYSTEM==\"tty\", ATTRS{idVendor}==\"2fe3\", ATTRS{idProduct}==\"0002\", MODE=\"0666\", TAG+=\"uaccess\"\n";

    public bool IsSetupRequired()
    {
        if (!OperatingSystem.IsLinux()) return false;
        // Any exception while checking counts as no setup required, so an unreadable file produces
        // no prompt.
        try
        {
            if (File.Exists(LibRulesPath)) return false;

            // Only three of the four product ids are searched for; a file with those three counts
            // as installed.
            if (File.Exists(EtcRulesPath))
            {
                var content = File.ReadAllText(EtcRulesPath);
                // Already installed with our rules.
                if (content.Contains("e4fc") && content.Contains("5740") && content.Contains("2fe3"))
                    return false;
            }
            return true;
        }
        catch { return false; }
    }

    public async Task<bool> InstallRulesAsync()
    {
        if (!OperatingSystem.IsLinux()) return false;
        try
        {
            var tempDir = Directory.CreateTempSubdirectory();
            var tempPath = Path.Combine(tempDir.FullName, "99-spine.rules");
            await File.WriteAllTextAsync(tempPath, RulesContent);

            // The script uses only the positional parameters $1 and $2, so neither path is written
            // into the script text.
            var script =
                "install -m 0644 \"$1\" \"$2\" && " +
                "udevadm control --reload-rules && udevadm trigger --subsystem-match=tty";

            var psi = new ProcessStartInfo
            {
                FileName = "pkexec",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("sh");
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(script);
            // With sh -c, the first argument after the script becomes $0. This filler "sh" makes
            // tempPath $1 and EtcRulesPath $2.
            psi.ArgumentList.Add("sh");
            psi.ArgumentList.Add(tempPath);
            psi.ArgumentList.Add(EtcRulesPath);

            using var process = Process.Start(psi);
            if (process == null) return false;
            // The method waits for the exit before removing the temporary directory, because
            // install reads the file from there.
            await process.WaitForExitAsync();
            // A cleanup failure is ignored. Only the exit code decides the result, so any non-zero
            // exit from pkexec or the script returns false.
            try { tempDir.Delete(true); } catch { }
            return process.ExitCode == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
