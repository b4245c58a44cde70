/*
 * Declares the entry points of the native hand IK library and maps its logical name to a file for
 * each platform. The static constructor registers DllImportResolver, and it runs before the first
 * call into any member of the class. The first native call then asks the resolver to load the
 * library. Handles returned by the create functions are passed to every other entry point until
 * AGA_Destroy releases them.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Spine.Service.HandSDK;

/// <summary>
/// P/Invoke binding for the hand IK library (<c>libaga_hand</c>).
/// Loads libaga_hand.so (Android, Linux) or aga_hand.dll (Windows); on desktop from lib/HandSDK/&lt;platform&gt;/ next to the binary.
/// Stateless C IK core + per-instance handles: create a handle per hand and call update concurrently
/// (distinct handles are thread-safe; one handle is not).
/// </summary>
internal static class AgaHandNative
{
    /// <summary>
    /// The resolver only handles requests whose name equals this constant, so every import here
    /// goes through it.
    /// </summary>
    private const string LibName = "aga_hand";

    /// <summary>
    /// Strings are marshalled as null-terminated ANSI text and axis is an int flag; HandModel
    /// treats an IntPtr.Zero result as failure and passes a null urdf_dir when none is given.
    /// </summary>
    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern IntPtr AGA_Create(int hand_type, [MarshalAs(UnmanagedType.LPStr)] string profile, [MarshalAs(UnmanagedType.LPStr)] string urdf_dir, int axis);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern IntPtr AGA_CreateFromXml(int hand_type, [MarshalAs(UnmanagedType.LPStr)] string urdf_xml, int axis);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void AGA_Destroy(IntPtr handle);

    /// <summary>
    /// raw is only copied in, and HandModel counts a return value of 0 as success.
    /// </summary>
    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_Update(IntPtr handle, [In] float[] raw, out float out_ik_loss);

    /// <summary>
    /// The native side writes into the caller's array, so HandModel sizes it from the matching
    /// count first, e.g. theta count here, output count times 4 for quaternions and times 7 for
    /// world transforms.
    /// </summary>
    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void AGA_GetTheta(IntPtr handle, [In, Out] float[] outTheta);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void AGA_GetOutputQuats(IntPtr handle, [In, Out] float[] outQuats);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void AGA_GetOutputWorldTransforms(IntPtr handle, [In, Out] float[] outXf);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void AGA_GetJointAngles(IntPtr handle, [In, Out] float[] outQ);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void AGA_GetFingerErrors(IntPtr handle, [In, Out] float[] outErr);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_CalibGoToStep(IntPtr handle, int step);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void AGA_CalibCapture(IntPtr handle, int on);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_CalibStep(IntPtr handle);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_CalibPhase(IntPtr handle);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_CalibReason(IntPtr handle);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_CalibProgress(IntPtr handle);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void AGA_CalibReanchor(IntPtr handle);

    /// <summary>
    /// HandModel calls this twice: first with a null buffer and length 0 to learn the size, then
    /// with a buffer one byte larger.
    /// </summary>
    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_GetCalibJson(IntPtr handle, [Out] byte[] buf, int buf_len);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int AGA_LoadCalibJson(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string json);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void AGA_SetCalibEnabled(IntPtr handle, int on);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void AGA_SetIkSteps(IntPtr handle, int n);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_GetThetaCount(IntPtr handle);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_GetQCount(IntPtr handle);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_GetOutputCount(IntPtr handle);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int AGA_GetSensorCount(IntPtr handle);

    /// <summary>
    /// These return native char pointers that HandModel reads with Marshal.PtrToStringAnsi and
    /// never frees.
    /// </summary>
    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr AGA_GetProfileName(IntPtr handle);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr AGA_GetJointName(IntPtr handle, int i);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr AGA_GetOutputLinkName(IntPtr handle, int i);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr AGA_GetSensorLinkName(IntPtr handle, int i);

    /// <summary>
    /// Takes no handle, so it reports the library-wide last error rather than one instance's.
    /// </summary>
    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr AGA_GetLastError();

    /// <summary>
    /// Only one resolver may be set per assembly, so every DllImport in this assembly passes
    /// through DllImportResolver.
    /// </summary>
    static AgaHandNative()
    {
        NativeLibrary.SetDllImportResolver(typeof(AgaHandNative).Assembly, DllImportResolver);
    }

    private static IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning IntPtr.Zero leaves other libraries to the runtime's default probing.
        if (libraryName != LibName)
            return IntPtr.Zero;

        // A bare file name leaves the search to the platform loader.
        if (OperatingSystem.IsAndroid())
            return NativeLibrary.TryLoad("libaga_hand.so", out var androidHandle) ? androidHandle : IntPtr.Zero;

        // Both stay null on other systems, so the method falls through to IntPtr.Zero and default
        // probing.
        string? fileName = null;
        string? platformDir = null;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            fileName = "aga_hand.dll";
            platformDir = "aga_hand-windows-x64";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            fileName = "libaga_hand.so";
            // Any architecture other than Arm64 gets the x64 folder.
            platformDir = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "aga_hand-linux-arm64" : "aga_hand-linux-x64";
        }

        if (fileName != null)
        {
            // platformDir is set whenever fileName is, e.g.
            // BaseDirectory/lib/HandSDK/aga_hand-linux-arm64/libaga_hand.so on Arm64 Linux.
            var path = Path.Combine(AppContext.BaseDirectory, "lib", "HandSDK", platformDir!, fileName);
            if (NativeLibrary.TryLoad(path, out var handle))
                return handle;
        }

        // If default probing then also fails, the first native call throws DllNotFoundException.
        return IntPtr.Zero;
    }
}
