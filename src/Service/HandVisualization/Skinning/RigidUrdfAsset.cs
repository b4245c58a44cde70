using System.IO;
using System.Numerics;
using Avalonia.Platform;
using Spine.Common.Enums;
using Spine.MVVM.Model.HandVisualization;

namespace Spine.Service.HandVisualization.Skinning;

/// <summary>
/// Builds the already-positioned vertex stream straight from the URDF geometry set.
/// Each link is baked at its URDF visual offset and then pinned 100% to its bone, so the
/// skinned pipeline renders the rigid hand (one bone per joint definition, rendering shared
/// with the glb path).
/// </summary>
public sealed class RigidUrdfAsset : IModelAsset
{
    public int BoneCount { get; }
    public Matrix4x4[] InverseBind { get; }

    public float[] InterleavedVertices { get; }
    public uint[] Indices { get; }

    /// <summary>Meshes that failed to load and why.</summary>
    public IReadOnlyList<string> LoadErrors { get; }
    public int MeshLinkCount { get; }
    public int LoadedLinkCount { get; }

    public RigidUrdfAsset(HandJointDef[] defs, HandSide side)
    {
        // One bone per definition, indexed as in defs; baked vertices refer to a bone by
        // d.NodeIndex, so NodeIndex must fall below this count.
        BoneCount = defs.Length;
        InverseBind = new Matrix4x4[defs.Length];
        // Rigid fallback: no IBM, every binding is pinned 100% to its own bone.
        for (int i = 0; i < InverseBind.Length; i++) InverseBind[i] = Matrix4x4.Identity;

        string sideFolder = side == HandSide.Left ? "left" : "right";
        var verts = new List<float>();
        var errors = new List<string>();
        int wanted = 0;
        int loaded = 0;

        foreach (var d in defs)
        {
            // Definitions without a mesh still get a bone but add no vertices and do not count
            // toward MeshLinkCount.
            if (string.IsNullOrEmpty(d.MeshFileName)) continue;
            wanted++;
            try
            {
                using var s = OpenMeshStream(d, sideFolder);
                AppendBakedLink(verts, s, d.VisualOffset, d.NodeIndex);
                loaded++;
            }
            catch (Exception ex)
            {
                // One broken STL must not blow up the whole scene; record it and move on.
                errors.Add($"{d.Name}/{d.MeshFileName}: {ex.GetType().Name} {ex.Message}");
            }
        }

        LoadErrors = errors;
        MeshLinkCount = wanted;
        LoadedLinkCount = loaded;

        InterleavedVertices = verts.ToArray();
        // The stream is a plain triangle list, so indices just count 0..n-1; STL triangles are not
        // shared, e.g. 300 floats give 21 vertices (14 floats each, remainder dropped).
        int totalVerts = InterleavedVertices.Length / SkinnedGltfAsset.FloatsPerVertex;
        Indices = new uint[totalVerts];
        for (int i = 0; i < totalVerts; i++) Indices[i] = (uint)i;
    }

    /// <summary>
    /// Caller disposes the returned stream.
    /// </summary>
    private static Stream OpenMeshStream(HandJointDef def, string sideFolder)
    {
        // Replacement meshes on disk win when present so a newly exported part can be
        // verified without rebuilding.
        if (!string.IsNullOrWhiteSpace(def.MeshFilePath) && File.Exists(def.MeshFilePath))
            return File.OpenRead(def.MeshFilePath);

        return AssetLoader.Open(new Uri(
            $"avares://Spine/Assets/HandVisualization/meshes/{sideFolder}/{def.MeshFileName}"));
    }

    private static void AppendBakedLink(List<float> outVerts, Stream stream,
        Matrix4x4 visualOffset, int boneIndex)
    {
        // Bake the link's visual offset into the STL positions and normals.
        var (positions, normals) = StlReader.Read(stream);
        int n = positions.Length;
        if (n == 0) return;

        // Normals are transformed with the inverse transpose of the visual offset; without
        // normals the per-pixel lighting would render a flat silhouette.
        Matrix4x4 normalMat = Matrix4x4.Invert(visualOffset, out var inv)
            ? Matrix4x4.Transpose(inv)
            : visualOffset;

        for (int k = 0; k < n; k++)
        {
            var p = Vector3.Transform(positions[k], visualOffset);
            var nrm = Vector3.TransformNormal(normals[k], normalMat);
            outVerts.Add(p.X); outVerts.Add(p.Y); outVerts.Add(p.Z);
            outVerts.Add(nrm.X); outVerts.Add(nrm.Y); outVerts.Add(nrm.Z);
            // Bone index is stored as a float in the first joint slot; the other three slots get
            // weight 0, so they never contribute.
            outVerts.Add(boneIndex); outVerts.Add(0f); outVerts.Add(0f); outVerts.Add(0f); // JOINTS_0
            outVerts.Add(1f); outVerts.Add(0f); outVerts.Add(0f); outVerts.Add(0f);        // WEIGHTS_0
        }
    }
}
