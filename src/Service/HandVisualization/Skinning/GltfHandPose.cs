/*
 * Turns tracked hand-link rotations into per-bone local rotation deltas measured against a glTF
 * skin's rest pose. The constructor links each bone to a hand-link node index through two name
 * maps (bone name to link name, then link name to node index). It also caches each bone's root
 * base rotation. ComputeLocalDeltas walks the bones in order, taking world rotations from tracked
 * links or chaining rest rotations through parents. ComputeLocalDeltasFromLocalQuats skips that
 * chaining when local link rotations are already known, and BuildBaseRetargetMap supplies the
 * first name map for one hand side.
 */
using System.Numerics;

namespace Spine.Service.HandVisualization.Skinning;

public sealed class GltfHandPose
{
    private readonly GltfSkeleton _skel;
    private readonly int[] _parents;
    private readonly Quaternion[] _restRot;
    private readonly Quaternion[] _rootBaseRot;
    private readonly int[] _linkNode; // hand-link node per glTF bone (-1 if none)
    private readonly int _boneCount;

    public GltfHandPose(SkinnedGltfAsset asset,
                        GltfSkeleton skeleton,
                        IReadOnlyDictionary<string, string> gltfBoneToHandLink,
                        IReadOnlyDictionary<string, int> handLinkNodeIndex)
    {
        _skel = skeleton;
        _boneCount = asset.BoneCount;
        _parents = asset.BoneParents;
        _restRot = asset.RestRotation;

        _rootBaseRot = new Quaternion[_boneCount];
        for (var b = 0; b < _boneCount; b++)
        {
            // If the matrix cannot be decomposed, identity is used instead; otherwise the
            // extracted rotation is normalized.
            _rootBaseRot[b] = Matrix4x4.Decompose(asset.RootBase[b], out _, out var rot, out _)
                ? Quaternion.Normalize(rot)
                : Quaternion.Identity;
        }

        _linkNode = new int[_boneCount];
        for (var b = 0; b < _boneCount; b++)
        {
            // -1 marks an untracked bone, set when either dictionary lookup misses.
            _linkNode[b] = -1;
            if (gltfBoneToHandLink.TryGetValue(asset.BoneNames[b], out var linkName) &&
                handLinkNodeIndex.TryGetValue(linkName, out var node))
            {
                _linkNode[b] = node;
            }
        }
    }

    /// <summary>Fast path: caller already has each hand link's local rotation. Bones without a
    /// linked node (or whose node is out of range) produce identity.</summary>
    public Quaternion[] ComputeLocalDeltasFromLocalQuats(Quaternion[] localByNode)
    {
        var local = new Quaternion[_boneCount];
        for (var b = 0; b < _boneCount; b++)
        {
            var node = _linkNode[b];
            if (node >= 0 && node < localByNode.Length)
            {
                var nodeRot = Quaternion.Normalize(localByNode[node]);
                // local = inverse(restLocal) * desiredLocal
                local[b] = Quaternion.Normalize(Quaternion.Inverse(_restRot[b]) * nodeRot);
            }
            else
            {
                local[b] = Quaternion.Identity;
            }
        }
        return local;
    }

    public Quaternion[] ComputeLocalDeltas(Matrix4x4[] handWorld)
    {
        var world = new Quaternion[_boneCount];
        var local = new Quaternion[_boneCount];

        // glTF node list is parent-before-child (skeleton builder invariant), so a forward
        // pass sees every parent's world already computed.
        for (var b = 0; b < _boneCount; b++)
        {
            var parent = _parents[b];
            // Root bones use their own base rotation as the parent frame. Other bones read
            // world[parent], which must already be filled; a parent later in the list would leave
            // an all-zero default quaternion here.
            var parentWorld = parent < 0 ? _rootBaseRot[b] : world[parent];

            if (_linkNode[b] >= 0)
            {
                // handWorld must have an entry for every linked node index, because this path does
                // no range check.
                world[b] = RotationOf(handWorld[_linkNode[b]]);
                var restWorld = Quaternion.Normalize(parentWorld * _restRot[b]);
                // The delta is the rotation that carries the rest-pose world rotation onto the
                // tracked world rotation, so an untouched pose gives identity.
                local[b] = Quaternion.Normalize(Quaternion.Inverse(restWorld) * world[b]);
            }
            else
            {
                local[b] = Quaternion.Identity;
                // Untracked bones stay at rest, but their world rotation is still propagated so
                // that tracked descendants are measured against a correct parent frame.
                world[b] = Quaternion.Normalize(parentWorld * _restRot[b]);
            }
        }

        return local;
    }

    private static Quaternion RotationOf(Matrix4x4 m)
    {
        // default(Matrix4x4) is all zeros, so a zero M44 is treated as an unset transform and
        // yields identity rather than a degenerate rotation.
        if (m.M44 == 0f)
            return Quaternion.Identity;
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(m));
    }

    /// <summary>
    /// Build the glTF-bone → hand-link retarget table for the given side
    /// (<c>"right"</c>, any other value is treated as left).
    /// </summary>
    public static Dictionary<string, string> BuildBaseRetargetMap(string side)
    {
        // The comparison ignores case: "Right" becomes "right", while "left", "" or any other text
        // becomes "left". A null side throws at ToLowerInvariant.
        var s = side.ToLowerInvariant() == "right" ? "right" : "left";
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // Wrist
            ["b_wrist"]       = $"{s}_wrist",
            // Index
            ["b_index_1"]     = $"{s}_index_mcp",
            ["b_index_2"]     = $"{s}_index_pip",
            ["b_index_3"]     = $"{s}_index_dip",
            // Middle
            ["b_middle_1"]    = $"{s}_middle_mcp",
            ["b_middle_2"]    = $"{s}_middle_pip",
            ["b_middle_3"]    = $"{s}_middle_dip",
            // Ring
            ["b_ring_1"]      = $"{s}_ring_mcp",
            ["b_ring_2"]      = $"{s}_ring_pip",
            ["b_ring_3"]      = $"{s}_ring_dip",
            // Pinky
            ["b_pinky_0"]     = $"{s}_pinky_cmc",
            ["b_pinky_1"]     = $"{s}_pinky_mcp",
            ["b_pinky_2"]     = $"{s}_pinky_pip",
            ["b_pinky_3"]     = $"{s}_pinky_dip",
            // Thumb — two-link CMC parent (thumb_0 → cmc0, thumb_1 → cmc1).
            ["b_thumb_0"]     = $"{s}_thumb_cmc0",
            ["b_thumb_1"]     = $"{s}_thumb_cmc1",
            ["b_thumb_2"]     = $"{s}_thumb_mcp",
            ["b_thumb_3"]     = $"{s}_thumb_ip",
        };
    }
}
