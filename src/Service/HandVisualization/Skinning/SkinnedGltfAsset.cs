/*
 * Reads a .glb with SharpGLTF and turns its first skin, plus the first mesh primitive carrying
 * JOINTS_0, into plain CPU arrays. Load and LoadFromStream both hand the parsed model to
 * FromModel. FromModel first walks the skin joints to fill the name, inverse-bind and
 * rest-transform tables along with a node-to-index map. It then uses that map to resolve parents
 * and root bases, and finally interleaves the vertex attributes. The private constructor only
 * stores these parallel arrays and builds the name lookup.
 */
using System.IO;
using System.Numerics;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace Spine.Service.HandVisualization.Skinning;

/// <summary>
/// Skinned mesh from a .glb, skinned by linear-blend weights.
///
/// Owns only asset data: the rest bone pose from the glTF nodes, the inverse bind matrices,
/// and the baked vertex stream. Runtime pose composition/upload lives in GltfHandPose and HandMeshRenderer.
/// </summary>
public sealed class SkinnedGltfAsset : IModelAsset
{
    public float[] InterleavedVertices { get; }
    public uint[] Indices { get; }
    public int VertexCount { get; }

    public int BoneCount { get; }
    public string[] BoneNames { get; }      // = glTF joint Node.Name
    public int[] BoneParents { get; }       // -1 for the rest-pose root
    public Matrix4x4[] InverseBind { get; }

    // Rest bone transform per joint. For a root joint, the world transform of its non-joint
    // parent node is carried separately in RootBase.
    public Vector3[] RestScale { get; }
    public Quaternion[] RestRotation { get; }
    public Vector3[] RestTranslation { get; }
    public Matrix4x4[] RootBase { get; }

    /// <summary>
    /// Link name → joint index, compared ordinally.
    /// </summary>
    public IReadOnlyDictionary<string, int> BoneIndexByName { get; }

    /// <summary>
    /// Every per-bone array passed in has one entry per skin joint, so BoneCount is taken from
    /// boneNames and indexes all of them alike.
    /// </summary>
    private SkinnedGltfAsset(float[] interleaved, uint[] indices, int vertexCount,
        string[] boneNames, int[] boneParents, Matrix4x4[] inverseBind,
        Vector3[] restScale, Quaternion[] restRotation, Vector3[] restTranslation,
        Matrix4x4[] rootBase)
    {
        InterleavedVertices = interleaved;
        Indices = indices;
        VertexCount = vertexCount;
        BoneCount = boneNames.Length;
        BoneNames = boneNames;
        BoneParents = boneParents;
        InverseBind = inverseBind;
        RestScale = restScale;
        RestRotation = restRotation;
        RestTranslation = restTranslation;
        RootBase = rootBase;

        var lookup = new Dictionary<string, int>(BoneCount, StringComparer.Ordinal);
        // If two joints share a name, the later index overwrites the earlier one. For example, an
        // unnamed joint 3 becomes "bone_3" and would collide with a real joint of that name.
        for (int i = 0; i < boneNames.Length; i++) lookup[boneNames[i]] = i;
        BoneIndexByName = lookup;
    }

    public static SkinnedGltfAsset Load(string path) =>
        FromModel(ModelRoot.Load(path, _readSettings));

    public static SkinnedGltfAsset LoadFromStream(Stream stream) =>
        FromModel(ModelRoot.ReadGLB(stream, _readSettings));

    /// <summary>
    /// Reads skip SharpGLTF's schema validation, so only the explicit checks in FromModel reject a
    /// file.
    /// </summary>
    private static readonly ReadSettings _readSettings = new() { Validation = SharpGLTF.Validation.ValidationMode.Skip };

    // Position (3), normal (3), joint indices (4), weights (4).
    public const int FloatsPerVertex = 14;

    private static SkinnedGltfAsset FromModel(ModelRoot model)
    {
        // Only the first skin is used; a glb without any skin throws InvalidDataException.
        Skin skin = model.LogicalSkins.FirstOrDefault()
                    ?? throw new InvalidDataException("The glb has no skin.");

        int n = skin.JointsCount;
        var joints = new Node[n];
        var boneNames = new string[n];
        var inverseBind = new Matrix4x4[n];
        var restScale = new Vector3[n];
        var restRotation = new Quaternion[n];
        var restTranslation = new Vector3[n];
        var byNode = new Dictionary<Node, int>(n);

        for (int i = 0; i < n; i++)
        {
            var (joint, ibm) = skin.GetJoint(i);
            joints[i] = joint;
            // Unnamed joints get a positional name so every entry in BoneNames and the lookup is
            // non-null.
            boneNames[i] = joint.Name ?? $"bone_{i}";
            inverseBind[i] = ibm;

            // Decompose can fail, for example on a sheared or degenerate local matrix. That joint
            // then rests at identity: unit scale, no rotation and zero translation.
            if (Matrix4x4.Decompose(joint.LocalMatrix, out var scale, out var rot, out var trans))
            {
                restScale[i] = scale;
                restRotation[i] = Quaternion.Normalize(rot);
                restTranslation[i] = trans;
            }
            else
            {
                restScale[i] = Vector3.One;
                restRotation[i] = Quaternion.Identity;
                restTranslation[i] = Vector3.Zero;
            }

            // The map must be complete before parents are resolved, because a joint's parent may
            // appear later in joint order.
            byNode[joint] = i;
        }

        // Parent = the joint's visual parent when that is a skin joint; otherwise the joint is a
        // root and its parent's world matrix (if any) goes into RootBase.
        var boneParents = new int[n];
        var rootBase = new Matrix4x4[n];
        for (int i = 0; i < n; i++)
        {
            Node? visualParent = joints[i].VisualParent;
            if (visualParent != null && byNode.TryGetValue(visualParent, out int pi))
            {
                boneParents[i] = pi;
                rootBase[i] = Matrix4x4.Identity;
            }
            else
            {
                boneParents[i] = -1;
                // A root joint keeps its non-joint ancestor's world matrix here, so that placement
                // is not lost when BoneParents is -1; a parentless root gets identity.
                rootBase[i] = visualParent?.WorldMatrix ?? Matrix4x4.Identity;
            }
        }

        // Skinned primitive: the first one carrying JOINTS_0.
        MeshPrimitive prim = model.LogicalMeshes
                                 .FirstOrDefault(m => m.Primitives.Any(p => p.GetVertexAccessor("JOINTS_0") != null))
                     ?.Primitives.First(p => p.GetVertexAccessor("JOINTS_0") != null)
                 ?? throw new InvalidDataException("Skinned mesh not found.");

        IAccessorArray<Vector3> positions = prim.GetVertexAccessor("POSITION").AsVector3Array();
        IAccessorArray<Vector3>? normals = prim.GetVertexAccessor("NORMAL")?.AsVector3Array();
        IAccessorArray<Vector4> jointIds = prim.GetVertexAccessor("JOINTS_0").AsVector4Array();
        IAccessorArray<Vector4> weights = prim.GetVertexAccessor("WEIGHTS_0").AsVector4Array();

        int vertexCount = positions.Count;
        var interleaved = new float[vertexCount * FloatsPerVertex];
        for (int v = 0; v < vertexCount; v++)
        {
            int o = v * FloatsPerVertex;
            Vector3 p = positions[v];
            // Without a NORMAL attribute, every vertex gets +Z as its normal.
            Vector3 nrm = normals != null ? normals[v] : Vector3.UnitZ;

            Vector4 ids = jointIds[v];
            Vector4 wraw = weights[v];
            float sum = wraw.X + wraw.Y + wraw.Z + wraw.W;
            // Weights are rescaled to sum to 1; raw weights (2, 1, 1, 0) sum to 4 and become (0.5,
            // 0.25, 0.25, 0). Sums of 1e-8 or below, such as all zeros, are stored unchanged.
            Vector4 w = sum > 1e-8f ? wraw / sum : wraw;

            interleaved[o] = p.X; interleaved[o + 1] = p.Y; interleaved[o + 2] = p.Z;
            interleaved[o + 3] = nrm.X; interleaved[o + 4] = nrm.Y; interleaved[o + 5] = nrm.Z;
            // Joint ids are stored as floats and index the skin's joint order, which matches
            // BoneNames and InverseBind.
            interleaved[o + 6] = ids.X; interleaved[o + 7] = ids.Y; interleaved[o + 8] = ids.Z; interleaved[o + 9] = ids.W;
            interleaved[o + 10] = w.X; interleaved[o + 11] = w.Y; interleaved[o + 12] = w.Z; interleaved[o + 13] = w.W;
        }

        // Indices refer to vertices in the primitive's own order, which the interleaved stream
        // keeps.
        uint[] indices = prim.GetIndices().ToArray();

        return new SkinnedGltfAsset(interleaved, indices, vertexCount,
            boneNames, boneParents, inverseBind, restScale, restRotation, restTranslation, rootBase);
    }
}
