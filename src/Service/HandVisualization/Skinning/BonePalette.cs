using System.Numerics;

namespace Spine.Service.HandVisualization.Skinning;

public static class BonePalette
{
    /// <summary>
    /// Returns M[i] = InverseBindPosition[i] * World[i], the skinning transform for bone i.
    /// </summary>
    public static Matrix4x4[] FromWorld(Matrix4x4[] world, Matrix4x4[] inverseBind)
    {
        // Both arrays are indexed by bone, so their lengths must match.
        if (world.Length != inverseBind.Length)
            throw new ArgumentException("world/inverseBind length mismatch");
        var palette = new Matrix4x4[world.Length];
        for (var i = 0; i < world.Length; i++)
            palette[i] = inverseBind[i] * world[i];
        return palette;
    }
}
