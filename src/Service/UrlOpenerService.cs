/*
 * Hands a URL to the operating system's default handler and returns whether the launch was
 * started. Blank input returns false without logging. Windows uses shell execute, while Linux runs
 * xdg-open and macOS runs open with the URL as a single argument. Other platforms, and any
 * exception thrown while starting the process, are logged and return false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Spine.Common.Enums;
using Spine.Service.Diagnostics;

namespace Spine.Service;

public class UrlOpenerService : IUrlOpenerService
{
    private readonly ILogManager _logManager;

    public UrlOpenerService(ILogManager logManager)
    {
        _logManager = logManager;
    }

    /// <inheritdoc />
    public bool Open(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Shell execute makes Windows resolve the URL through its registered handler
                // instead of treating it as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", new[] { url });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", new[] { url });
            }
            else
            {
                _logManager.AddLog("URL open unsupported on this platform: " + url,
                    LogSource.UserAction, LogLevel.Warning);
                return false;
            }

            _logManager.AddLog("Opening URL: " + url, LogSource.UserAction, LogLevel.Info);
            return true;
        }
        catch (Exception ex)
        {
            var details = $"Failed to open URL ({url}): {ex.GetType().Name}: {ex.Message}";
            _logManager.AddLog(details, LogSource.UserAction, LogLevel.Error);
            return false;
        }
    }
}
