using System.Reflection;

namespace Spine.Common;

/// <summary>
/// User-visible application version, read from the assembly's
/// InformationalVersion with a fallback to the assembly version.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Computed once at type initialisation and cached for the process lifetime.
    /// </summary>
    public static string Current { get; } = Resolve();

    private static string Resolve()
    {
        var asm = Assembly.GetExecutingAssembly();

        // Prefer the informational value but strip any build-metadata after '+'.
        string? info = asm
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(info))
        {
            int plus = info.IndexOf('+');
            // "1.2.3+abc" becomes "1.2.3"; a leading '+' (index 0) keeps the whole string.
            return (plus > 0 ? info[..plus] : info).Trim();
        }

        var v = asm.GetName().Version;
        // ToString(3) gives major.minor.build, dropping the revision.
        return v is not null ? v.ToString(3) : "0.0.0";
    }
}
