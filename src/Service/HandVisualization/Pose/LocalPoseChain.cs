using System.Numerics;

namespace Spine.Service.HandVisualization.Pose;

/// <summary>
/// Rebuilds per-node world matrices from per-link local rotations (relative to the rest pose)
/// and the rest-pose world transforms (7 floats per link = x, y, z, qw, qx, qy, qz). A link's
/// parent is the previous link of the same finger in the link order, else the wrist.
/// </summary>
public static class LocalPoseChain
{
    public static readonly string[] FingerTokens = ["thumb", "index", "middle", "ring", "pinky"];

    public static bool IsWrist(string linkName) => linkName.EndsWith("wrist", StringComparison.OrdinalIgnoreCase);

    /// <summary>Index into <see cref="FingerTokens"/>, or -1 for a link of no finger.</summary>
    public static int FingerOf(string linkName) =>
        Array.FindIndex(FingerTokens, t => linkName.Contains(t, StringComparison.OrdinalIgnoreCase));

    /// <param name="localByLink">Rotation per link in link order; missing entries are identity.</param>
    public static Matrix4x4[] ToNodeWorld(
        Quaternion[] localByLink,
        IReadOnlyList<string> linkNames,
        float[]? restWorldFlat,
        IReadOnlyDictionary<string, int> nameToNode,
        int nodeCount)
    {
        int n = linkNames.Count;
        // Rest world per link (identity when the rest pose is unavailable).
        var linkIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < n; i++) linkIndex[linkNames[i]] = i;
        var rest = NativeWorldPose.ToNodeWorld(restWorldFlat, linkNames, linkIndex, n);

        int wrist = -1;
        for (int i = 0; i < n; i++) if (IsWrist(linkNames[i])) { wrist = i; break; }

        var world = new Matrix4x4[n];
        var lastOfFinger = new int[FingerTokens.Length];
        Array.Fill(lastOfFinger, -1);
        var order = wrist < 0 ? Enumerable.Range(0, n) : Enumerable.Range(0, n).Where(i => i != wrist).Prepend(wrist);
        foreach (int i in order)
        {
            int finger = FingerOf(linkNames[i]);
            int parent = i == wrist ? -1 : finger >= 0 && lastOfFinger[finger] >= 0 ? lastOfFinger[finger] : wrist;
            if (finger >= 0) lastOfFinger[finger] = i;

            var q = i < localByLink.Length ? localByLink[i] : Quaternion.Identity;
            // Row-vector convention: world = local rotation * rest offset from the parent * parent world.
            var parentRest = parent < 0 ? Matrix4x4.Identity : rest[parent];
            Matrix4x4.Invert(parentRest, out var invParentRest);
            var parentWorld = parent < 0 ? Matrix4x4.Identity : world[parent];
            world[i] = Matrix4x4.CreateFromQuaternion(q) * rest[i] * invParentRest * parentWorld;
        }

        var result = new Matrix4x4[nodeCount];
        for (int i = 0; i < nodeCount; i++) result[i] = Matrix4x4.Identity;
        for (int i = 0; i < n; i++)
            if (nameToNode.TryGetValue(linkNames[i], out int node) && node >= 0 && node < nodeCount)
                result[node] = world[i];
        return result;
    }
}
