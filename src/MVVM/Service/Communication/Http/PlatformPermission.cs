using System.Runtime.InteropServices;

namespace Spine.MVVM.Service.Communication.Http;

/// <summary>
/// 플랫폼별 필수 라이선스(permission_code) 분기 정책.
/// permission code는 WINDOW, LINUX이며, 그 외 OS는 WINDOW로 처리한다.
/// </summary>
public static class PlatformPermission
{
    public static string GetRequiredPermissionCode()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return "WINDOW";

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return "LINUX";

        // The fallback matches the Windows code, so licenses for other operating systems are
        // checked against "WINDOW".
        return "WINDOW";
    }

    public static string GetRequiredPermissionLabel()
    {
        var code = GetRequiredPermissionCode();
        // The label currently equals the code for both known values.
        return code switch
        {
            "WINDOW" => "WINDOW",
            "LINUX" => "LINUX",
            _ => code
        };
    }
}
