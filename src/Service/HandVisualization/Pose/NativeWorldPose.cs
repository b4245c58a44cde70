using System.Numerics;

namespace Spine.Service.HandVisualization.Pose;

/// <summary>
/// Converts a flat world-pose array (7 floats per link = x, y, z, qw, qx, qy, qz) into
/// per-node world matrices. Nodes without a reported pose stay at identity, and an
/// array too short for the given link names is ignored.
/// </summary>
public static class NativeWorldPose
{
    public static Matrix4x4[] ToNodeWorld(
        float[]? worldFlat,
        IReadOnlyList<string>? linkNames,
        IReadOnlyDictionary<string, int> nameToNode,
        int nodeCount)
    {
        var result = new Matrix4x4[nodeCount];
        for (int i = 0; i < nodeCount; i++) result[i] = Matrix4x4.Identity;

        if (worldFlat == null || linkNames == null) return result;

        int count = linkNames.Count;
        // A short array is rejected whole rather than read partially; longer arrays are fine and
        // the excess is ignored.
        if (worldFlat.Length < count * 7) return result;

        for (int i = 0; i < count; i++)
        {
            // Links with no matching node and out-of-range nodes are skipped, leaving that node at
            // identity; if two links map to one node, the later wins.
            if (!nameToNode.TryGetValue(linkNames[i], out int node)) continue;
            if (node < 0 || node >= nodeCount) continue;

            int o = i * 7;
            var position = new Vector3(worldFlat[o + 0], worldFlat[o + 1], worldFlat[o + 2]);
            // Wire order is qw, qx, qy, qz; Quaternion takes x, y, z, w.
            var rotation = Quaternion.Normalize(new Quaternion(
                worldFlat[o + 4], worldFlat[o + 5], worldFlat[o + 6], worldFlat[o + 3]));

            // Row-vector convention: rotate first, then translate, matching System.Numerics
            // Vector3.Transform.
            result[node] = Matrix4x4.CreateFromQuaternion(rotation) * Matrix4x4.CreateTranslation(position);
        }

        return result;
    }
}
