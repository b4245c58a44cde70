using System.Runtime.InteropServices;

namespace Spine.Service.Communication.Http
{
    /// <summary>
    /// Provides platform-specific permission codes for license management.
    /// </summary>
    public static class PlatformPermission
    {
        /// <summary>
        /// Gets the permission code required for the current platform.
        /// </summary>
        /// <returns>Returns LINUX for Linux and WINDOW otherwise.</returns>
        public static string GetRequiredPermissionCode()
        {
            // Windows is checked first; every platform other than Linux also gets "WINDOW".
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return "WINDOW";

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return "LINUX";

            // Fallback for macOS, Android and any other platform.
            return "WINDOW";
        }

        /// <summary>
        /// Gets the display label for the required permission on the current platform.
        /// Unknown codes are returned unchanged.
        /// </summary>
        public static string GetRequiredPermissionLabel() =>
            GetRequiredPermissionCode() switch
            {
                "WINDOW" => "WINDOW",
                "LINUX" => "LINUX",
                "ANDROID" => "ANDROID",
                _ => GetRequiredPermissionCode()
            };
    }
}
