using System;

namespace Spine.Common;

/// <summary>
/// Shared quaternion primitives used by the IMU visualization pipeline:
/// half-float decoding, degenerate-quaternion detection and channel remaps.
/// </summary>
public static class QuatUtils
{
    /// <summary>
    /// Squared-magnitude threshold below which a quaternion is considered
    /// degenerate.
    /// </summary>
    public const float DegenerateNorm2 = 0.25f;

    /// <summary>
    /// Tolerance on the norm for observation only; nothing here uses it.
    /// </summary>
    public const float NormObserveTolerance = 0.1f;

    /// <summary>Squared magnitude of the quaternion starting at <paramref name="offset"/>.</summary>
    public static float Norm2(float[] q, int offset)
    {
        // Requires offset+3 within the array; otherwise this throws IndexOutOfRange.
        float w = q[offset + 0];
        float x = q[offset + 1];
        float y = q[offset + 2];
        float z = q[offset + 3];
        return w * w + x * x + y * y + z * z;
    }

    /// <summary>True when the quaternion starting at <paramref name="offset"/> should not be trusted.</summary>
    public static bool IsDegenerate(float[] q, int offset) =>
        Norm2(q, offset) < DegenerateNorm2;

    /// <summary>
    /// Decode an IEEE 754 binary16 to a 32-bit float.
    /// </summary>
    public static float HalfToFloat(ushort h)
    {
        uint sign = (uint)((h >> 15) & 0x1);
        uint exp = (uint)((h >> 10) & 0x1F);
        uint mant = (uint)(h & 0x3FF);

        if (exp == 0)
        {
            if (mant == 0) return sign == 0 ? 0f : float.NegativeZero;
            // Subnormal: shift until the implicit bit appears, lowering exp each step; exp wraps
            // below zero as uint but the later +112 rebias brings it back modulo 2^32.
            while ((mant & 0x400) == 0) { mant <<= 1; exp--; }
            // Subnormals use exponent 1 rather than 0, so one is added back after normalising.
            exp++;
            mant &= ~0x400u;
        }
        else if (exp == 31)
        {
            if (mant != 0) return float.NaN;
            return sign == 0 ? float.PositiveInfinity : float.NegativeInfinity;
        }

        // Rebias 15 to 127 and widen the 10-bit mantissa to 23 bits; 0x3C00 decodes to 1.0f.
        uint bits = (sign << 31) | ((exp + (127 - 15)) << 23) | (mant << 13);
        return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
    }

    /// <summary>
    /// Apply the channel remap in place to a quaternion laid out as [w, x, y, z, ...].
    /// <code>
    /// out_w = +in_w
    /// out_x = +in_y
    /// out_y = -in_z
    /// out_z = -in_x
    /// </code>
    /// </summary>
    public static void RemapImu(float[] q)
    {
        // Values are copied first because the outputs overwrite inputs in place.
        float w = q[0];
        float x = q[1];
        float y = q[2];
        float z = q[3];
        q[0] = w;
        q[1] = y;
        q[2] = -z;
        q[3] = -x;
    }

    /// <summary>
    /// Element-wise channel remap of every [w, x, y, z] group into a new array:
    /// <code>
    /// out[0] =  in_x
    /// out[1] = -in_y
    /// out[2] = -in_w
    /// out[3] =  in_z
    /// </code>
    /// </summary>
    public static float[] RemapImuOutputXyzw(float[] q)
    {
        var r = new float[q.Length];
        // A trailing group of fewer than 4 floats is left as zero in the result.
        for (int i = 0; i + 3 < q.Length; i += 4)
        {
            float w = q[i + 0];
            float x = q[i + 1];
            float y = q[i + 2];
            float z = q[i + 3];
            // Input [1,0,0,0] becomes [0,0,-1,0].
            r[i + 0] =  x;
            r[i + 1] = -y;
            r[i + 2] = -w;
            r[i + 3] =  z;
        }
        return r;
    }
}
