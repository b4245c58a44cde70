using System.Runtime.CompilerServices;

namespace Spine.Tests;

/// <summary>
/// Puts the xdg-open stand-in (stubs/bin) first on PATH; the URLs the program opened are read
/// back from its log.
/// </summary>
public static class UrlOpenerStandIn
{
    public static readonly string LogFile = Path.Combine(TestApp.DataHome, "opened-urls.txt");

    [ModuleInitializer]
    internal static void PutOnPath() => PutOnPath(StubBin());

    private static string StubBin([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../stubs/bin"));

    private static void PutOnPath(string bin)
    {
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SPINE_URL_LOG", LogFile);
    }

    /// <summary>Waits up to 5 s for a URL starting with prefix.</summary>
    public static async Task<string?> Opened(string prefix)
    {
        for (int i = 0; i < 250; i++)
        {
            var hit = File.Exists(LogFile) ? File.ReadAllLines(LogFile).FirstOrDefault(l => l.StartsWith(prefix)) : null;
            if (hit != null) return hit;
            await Task.Delay(20);
        }
        return null;
    }
}
