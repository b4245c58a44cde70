using System.Numerics;

namespace Spine.Service.Recording;

/// <summary>
/// Euler rotation order.
/// </summary>
public enum FbxEulerOrder
{
    XYZ,
    XZY,
    YZX,
    YXZ,
    ZXY,
    ZYX
}

/// <summary>
/// Conversion between quaternions and FBX Lcl rotation Euler angles (degrees).
/// </summary>
public static class FbxEuler
{
    private const float Rad2Deg = 180f / MathF.PI;
    private const float Deg2Rad = MathF.PI / 180f;
    /// <summary>
    /// Once the sine of the middle angle passes 0.99999 (about 89.74°), the first and third axes
    /// line up and cannot be told apart.
    /// </summary>
    private const float GimbalEps = 0.99999f;

    /// <summary>
    /// Decomposes a unit quaternion into Euler angles (degrees) for the given intrinsic order.
    /// Near-gimbal pitch keeps the lost axis at zero.
    /// </summary>
    public static Vector3 FromQuaternion(Quaternion q, FbxEulerOrder order)
    {
        // The input is normalized first, so a quaternion that is not unit length still gives valid
        // matrix terms.
        var m = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(q));
        float m11 = m.M11, m12 = m.M12, m13 = m.M13;
        float m21 = m.M21, m22 = m.M22, m23 = m.M23;
        float m31 = m.M31, m32 = m.M32, m33 = m.M33;

        float x, y, z;
        switch (order)
        {
            case FbxEulerOrder.XYZ:
            {
                // Clamping stops float rounding from pushing the value slightly past ±1, which
                // would make Asin return NaN.
                float sy = Math.Clamp(-m13, -1f, 1f);
                y = MathF.Asin(sy);
                // Away from gimbal lock, the outer angles come from atan2 of matrix pairs, which
                // gives the full -180..180° range.
                if (MathF.Abs(sy) < GimbalEps)
                {
                    z = MathF.Atan2(m12, m11);
                    x = MathF.Atan2(m23, m33);
                }
                else
                {
                    // In gimbal lock only the combined rotation is known, so this angle is set to
                    // zero and the whole rotation goes into x; its sign follows the middle angle's.
                    z = 0f;
                    x = MathF.Atan2(MathF.Sign(sy) * m21, m22);
                }
                break;
            }
            case FbxEulerOrder.XZY:
            {
                float sz = Math.Clamp(m12, -1f, 1f);
                z = MathF.Asin(sz);
                if (MathF.Abs(sz) < GimbalEps)
                {
                    y = MathF.Atan2(-m13, m11);
                    x = MathF.Atan2(-m32, m22);
                }
                else
                {
                    y = 0f;
                    x = MathF.Atan2(m23, m33);
                }
                break;
            }
            case FbxEulerOrder.YZX:
            {
                float sz = Math.Clamp(-m21, -1f, 1f);
                z = MathF.Asin(sz);
                if (MathF.Abs(sz) < GimbalEps)
                {
                    x = MathF.Atan2(m23, m22);
                    y = MathF.Atan2(m31, m11);
                }
                else
                {
                    x = 0f;
                    y = MathF.Atan2(-m13, m33);
                }
                break;
            }
            case FbxEulerOrder.YXZ:
            {
                float sx = Math.Clamp(m23, -1f, 1f);
                x = MathF.Asin(sx);
                if (MathF.Abs(sx) < GimbalEps)
                {
                    z = MathF.Atan2(-m21, m22);
                    y = MathF.Atan2(-m13, m33);
                }
                else
                {
                    z = MathF.Atan2(m12, m11);
                    y = 0f;
                }
                break;
            }
            case FbxEulerOrder.ZXY:
            {
                float sx = Math.Clamp(-m32, -1f, 1f);
                x = MathF.Asin(sx);
                if (MathF.Abs(sx) < GimbalEps)
                {
                    y = MathF.Atan2(m31, m33);
                    z = MathF.Atan2(m12, m22);
                }
                else
                {
                    y = MathF.Atan2(-m13, m11);
                    z = 0f;
                }
                break;
            }
            case FbxEulerOrder.ZYX:
            {
                float sy = Math.Clamp(m31, -1f, 1f);
                y = MathF.Asin(sy);
                if (MathF.Abs(sy) < GimbalEps)
                {
                    x = MathF.Atan2(-m32, m33);
                    z = MathF.Atan2(-m21, m11);
                }
                else
                {
                    x = 0f;
                    z = MathF.Atan2(m12, m22);
                }
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(order));
        }

        // The middle angle always comes out within ±90°, so the result may differ from the input
        // angles and still describe the same rotation.
        return new Vector3(x * Rad2Deg, y * Rad2Deg, z * Rad2Deg);
    }

    /// <summary>
    /// Builds the equivalent rotation quaternion from Euler angles (degrees) for the given intrinsic order.
    /// </summary>
    public static Quaternion ToQuaternion(Vector3 degrees, FbxEulerOrder order)
    {
        // A degree is multiplied by Deg2Rad, so 90° becomes π/2.
        var qx = Quaternion.CreateFromAxisAngle(Vector3.UnitX, degrees.X * Deg2Rad);
        var qy = Quaternion.CreateFromAxisAngle(Vector3.UnitY, degrees.Y * Deg2Rad);
        var qz = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, degrees.Z * Deg2Rad);

        // Row vector convention: intrinsic rotations compose in reverse sequence order
        // (first rotation applied first). Mirrors FromQuaternion's per-order matrix.
        Quaternion q = order switch
        {
            FbxEulerOrder.XYZ => qz * qy * qx,
            FbxEulerOrder.XZY => qy * qz * qx,
            FbxEulerOrder.YZX => qx * qz * qy,
            FbxEulerOrder.YXZ => qz * qx * qy,
            FbxEulerOrder.ZXY => qy * qx * qz,
            FbxEulerOrder.ZYX => qx * qy * qz,
            _ => throw new ArgumentOutOfRangeException(nameof(order))
        };

        // Normalizing removes the float drift that builds up from multiplying three quaternions.
        return Quaternion.Normalize(q);
    }
}
