using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Spine.Common.Enums;

namespace Spine.Service.HandSDK;

/// <summary>
/// One managed IK instance backed by libaga_hand. Status getters never throw and return an empty sequence / an
/// empty buffer / 0 / "" / NaN (caller contract).
/// Concurrency: per-instance handles are independent; one handle must be updated and read sequentially.
/// Do not call <see cref="Dispose"/> concurrently with <see cref="Update"/>.
/// </summary>
public sealed class HandModel : IDisposable
{
    private const int LeftHandType = 1;
    private const int RightHandType = 2;

    private IntPtr _handle;

    // Cached counts/names read once at construction (they cannot change post-construction).
    private readonly int _nTheta;
    private readonly int _qCount;
    private readonly int _outputCount;
    private readonly int _sensorCount;
    private readonly string _profileName;
    private readonly string[] _jointNames;
    private readonly string[] _outputLinkNames;
    private readonly string[] _sensorLinkNames;

    /// <summary>Construct from a named profile (default "base") and optional URDF directory. Throws InvalidOperationException on failure.</summary>
    public HandModel(HandSide side, string profile, bool axis, int ikSteps, string? urdfDir = null)
    {
        var handType = side == HandSide.Left ? LeftHandType : RightHandType;
        // Null profile falls back to "base"; the exception message still shows the value that was
        // passed.
        _handle = AgaHandNative.AGA_Create(handType, profile ?? "base", urdfDir, axis ? 1 : 0);
        if (_handle == IntPtr.Zero)
            throw new InvalidOperationException($"AGA_Create failed ({side}, profile={profile}, axis={axis}): {LastError()}");

        // Applied before the counts are read, the same as a later SetIkSteps call.
        AgaHandNative.AGA_SetIkSteps(_handle, ikSteps);

        _nTheta = AgaHandNative.AGA_GetThetaCount(_handle);
        _qCount = AgaHandNative.AGA_GetQCount(_handle);
        _outputCount = AgaHandNative.AGA_GetOutputCount(_handle);
        _sensorCount = AgaHandNative.AGA_GetSensorCount(_handle);
        _profileName = PtrToString(AgaHandNative.AGA_GetProfileName(_handle));
        // Names are cached while the handle is known valid; the getters below index these arrays
        // instead of calling native code after Dispose.
        _jointNames = CacheNames(_qCount, AgaHandNative.AGA_GetJointName);
        _outputLinkNames = CacheNames(_outputCount, AgaHandNative.AGA_GetOutputLinkName);
        _sensorLinkNames = CacheNames(_sensorCount, AgaHandNative.AGA_GetSensorLinkName);
    }

    internal IntPtr Handle => _handle;

    /// <summary>True while the native handle is not IntPtr.Zero.</summary>
    public bool IsValid => _handle != IntPtr.Zero;

    /// <summary>Cached theta count.</summary>
    public int NTheta => _nTheta;

    /// <summary>Cached joint-angle count.</summary>
    public int QCount => _qCount;

    /// <summary>Cached output link count.</summary>
    public int OutputCount => _outputCount;

    /// <summary>Cached sensor link count.</summary>
    public int SensorCount => _sensorCount;

    /// <summary>Profile name reported by the native library.</summary>
    public string ProfileName => _profileName;

    /// <summary>Cached joint names parallel to Q.</summary>
    public IReadOnlyList<string> JointNames => _jointNames;

    /// <summary>Cached output link names parallel to output quats.</summary>
    public IReadOnlyList<string> OutputLinkNames => _outputLinkNames;

    /// <summary>Cached sensor link names parallel to finger errors.</summary>
    public IReadOnlyList<string> SensorLinkNames => _sensorLinkNames;

    /// <summary>Run one IK update on raw sensor data. Returns an invalid status with NaN loss when !IsValid or raw is null.</summary>
    public UpdateStatus Update(float[] raw)
    {
        // Checked before the P/Invoke so a disposed instance never passes IntPtr.Zero to native
        // code. The raw length is not checked against SensorCount.
        if (_handle == IntPtr.Zero || raw == null)
            return new UpdateStatus(false, float.NaN);

        var ret = AgaHandNative.AGA_Update(_handle, raw, out var ikLoss);
        return new UpdateStatus(ret == 0, ikLoss);
    }

    /// <summary>Theta vector. When !IsValid returns a zero vector of length NTheta - contract (never throws).</summary>
    public float[] Theta()
    {
        // Math.Max guards a negative native count, since a negative array size would throw.
        var arr = new float[Math.Max(0, _nTheta)];
        if (_handle != IntPtr.Zero && _nTheta > 0)
            AgaHandNative.AGA_GetTheta(_handle, arr);
        return arr;
    }

    /// <summary>
    /// Output quaternions flat float[outputCount*4]. When !IsValid returns zeros of length outputCount*4.
    /// </summary>
    public float[] Quaternions()
    {
        // Four floats per output link, e.g. 16 links give 64 floats.
        var arr = new float[Math.Max(0, _outputCount * 4)];
        if (_handle != IntPtr.Zero && _outputCount > 0)
            AgaHandNative.AGA_GetOutputQuats(_handle, arr);
        return arr;
    }

    /// <summary>
    /// World transforms flat float[outputCount*7]. When !IsValid returns zeros of length outputCount*7.
    /// </summary>
    public float[] WorldTransforms()
    {
        // Seven floats per link, e.g. 16 links give 112 floats.
        var arr = new float[Math.Max(0, _outputCount * 7)];
        if (_handle != IntPtr.Zero && _outputCount > 0)
            AgaHandNative.AGA_GetOutputWorldTransforms(_handle, arr);
        return arr;
    }

    /// <summary>Joint angles keyed by joint name. When !IsValid returns an EMPTY sequence - caller contract.</summary>
    public IReadOnlyDictionary<string, float> JointAngles()
        => ZipNamed(_qCount, _jointNames, AgaHandNative.AGA_GetJointAngles);

    /// <summary>Joint angles flat float[QCount]. When !IsValid returns zeros of length QCount.</summary>
    public float[] Q()
    {
        var arr = new float[Math.Max(0, _qCount)];
        if (_handle != IntPtr.Zero && _qCount > 0)
            AgaHandNative.AGA_GetJointAngles(_handle, arr);
        return arr;
    }

    /// <summary>Finger errors keyed by sensor link name. When !IsValid returns an EMPTY sequence - caller contract.</summary>
    public IReadOnlyDictionary<string, float> FingerErrs()
        => ZipNamed(_sensorCount, _sensorLinkNames, AgaHandNative.AGA_GetFingerErrors);

    /// <summary>Enter a guided calibration step. False when !IsValid.</summary>
    public bool CalibGoToStep(int step)
        => _handle != IntPtr.Zero && AgaHandNative.AGA_CalibGoToStep(_handle, step) == 0;

    /// <summary>Start or stop capturing for the current calibration step. No-op when !IsValid.</summary>
    public void CalibCapture(bool on)
    {
        if (_handle != IntPtr.Zero) AgaHandNative.AGA_CalibCapture(_handle, on ? 1 : 0);
    }

    /// <summary>Current guided step id; 0 if !IsValid.</summary>
    public int CalibStep()
        => _handle != IntPtr.Zero ? AgaHandNative.AGA_CalibStep(_handle) : 0;

    /// <summary>Calibration phase; <see cref="CalibPhase.Idle"/> if !IsValid (caller contract).</summary>
    public CalibPhase CalibPhase()
        => _handle != IntPtr.Zero ? (CalibPhase)AgaHandNative.AGA_CalibPhase(_handle) : HandSDK.CalibPhase.Idle;

    /// <summary>Calibration reason; <see cref="CalibReason.None"/> if !IsValid (caller contract).</summary>
    public CalibReason CalibReason()
        => _handle != IntPtr.Zero ? (CalibReason)AgaHandNative.AGA_CalibReason(_handle) : HandSDK.CalibReason.None;

    /// <summary>Calibration progress for the current phase; 0 if !IsValid.</summary>
    public int CalibProgress()
        => _handle != IntPtr.Zero ? AgaHandNative.AGA_CalibProgress(_handle) : 0;

    /// <summary>Re-anchor the calibration to the current pose. No-op when !IsValid.</summary>
    public void CalibReanchor()
    {
        if (_handle != IntPtr.Zero) AgaHandNative.AGA_CalibReanchor(_handle);
    }

    /// <summary>Calibration as a JSON string. Empty string when !IsValid (caller contract).</summary>
    public string GetCalibJson()
    {
        if (_handle == IntPtr.Zero) return string.Empty;
        // The first call returns the required byte count; zero or negative means there is nothing
        // to export.
        var need = AgaHandNative.AGA_GetCalibJson(_handle, null, 0);
        if (need <= 0) return string.Empty;
        // One extra byte leaves room for the native terminator.
        var buf = new byte[need + 1];
        var written = AgaHandNative.AGA_GetCalibJson(_handle, buf, buf.Length);
        if (written <= 0) return string.Empty;
        // Decode the written bytes and drop the trailing '\0'.
        var count = Math.Min(written, buf.Length);
        return Encoding.UTF8.GetString(buf, 0, count).TrimEnd('\0');
    }

    /// <summary>
    /// Load a calibration JSON. False when !IsValid, the JSON is empty or the native load fails.
    /// </summary>
    public bool LoadCalibJson(string json)
        => _handle != IntPtr.Zero && !string.IsNullOrEmpty(json) && AgaHandNative.AGA_LoadCalibJson(_handle, json) == 0;

    /// <summary>Master calibration toggle.</summary>
    public void SetCalibEnabled(bool on)
    {
        if (_handle != IntPtr.Zero) AgaHandNative.AGA_SetCalibEnabled(_handle, on ? 1 : 0);
    }

    /// <summary>Change the IK step count.</summary>
    public void SetIkSteps(int n)
    {
        if (_handle != IntPtr.Zero) AgaHandNative.AGA_SetIkSteps(_handle, n);
    }

    /// <summary>Last error reported by the native library.</summary>
    public static string LastError() => PtrToString(AgaHandNative.AGA_GetLastError());

    /// <summary>
    /// Returns "" for a null pointer so status getters never return null.
    /// </summary>
    private static string PtrToString(IntPtr p)
        => p == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(p) ?? string.Empty;

    private string[] CacheNames(int count, Func<IntPtr, int, IntPtr> getName)
    {
        if (_handle == IntPtr.Zero || count <= 0)
            return Array.Empty<string>();
        var names = new string[count];
        for (int i = 0; i < count; ++i)
            names[i] = PtrToString(getName(_handle, i));
        return names;
    }

    private IReadOnlyDictionary<string, float> ZipNamed(int count, string[] names, Action<IntPtr, float[]> fill)
    {
        // Case-insensitive dictionary keyed by name.
        var dict = new Dictionary<string, float>(Math.Max(0, count), StringComparer.OrdinalIgnoreCase);
        // Returns an empty dictionary, not zeros, to keep the contract that an invalid instance
        // yields an empty sequence.
        if (_handle == IntPtr.Zero || count <= 0)
            return dict;

        var values = new float[count];
        fill(_handle, values);
        // Min guards a names array shorter than count, which happens when CacheNames returned
        // empty.
        int n = Math.Min(count, names.Length);
        for (int i = 0; i < n; ++i)
        {
            var name = names[i];
            // Native names that resolve to null or empty are skipped rather than added under an
            // empty key.
            if (!string.IsNullOrEmpty(name))
                dict[name] = values[i];
        }
        return dict;
    }

    public void Dispose()
    {
        // Idempotent: the handle is zeroed after destroy, so a second Dispose does nothing and
        // other members see !IsValid.
        if (_handle != IntPtr.Zero)
        {
            AgaHandNative.AGA_Destroy(_handle);
            _handle = IntPtr.Zero;
        }
    }
}
