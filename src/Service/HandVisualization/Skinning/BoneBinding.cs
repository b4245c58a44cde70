using System.Numerics;

namespace Spine.Service.HandVisualization.Skinning;

/// <summary>
/// CPU mirror of the skinned vertex stage: up to four joint indices and their weights
/// for one surface vertex.
/// </summary>
public readonly struct BoneBinding
{
    public readonly Vector4 Indices;  // joint indices
    /// <summary>
    /// The math below does not renormalize; callers must supply weights summing to 1 or positions
    /// scale by the sum.
    /// </summary>
    public readonly Vector4 Weights;  // normalized, sum 1

    public BoneBinding(Vector4 indices, Vector4 weights)
    {
        Indices = indices;
        Weights = weights;
    }

    /// <summary>Rigid binding: vertex pinned 100% to one bone.</summary>
    public static BoneBinding Rigid(int bone) =>
        new(new Vector4(bone, 0f, 0f, 0f), new Vector4(1f, 0f, 0f, 0f));
}

/// <summary>Linear-blend skinning against a world bone palette (same math as the shader).</summary>
public static class SkinningMath
{
    /// <summary>
    /// Every slot is evaluated even at weight 0, so all four indices must be valid palette entries.
    /// </summary>
    public static Vector3 TransformPosition(Vector3 pos, BoneBinding b, Matrix4x4[] palette) =>
        Vector3.Zero
        + b.Weights.X * Vector3.Transform(pos, palette[(int)b.Indices.X])
        + b.Weights.Y * Vector3.Transform(pos, palette[(int)b.Indices.Y])
        + b.Weights.Z * Vector3.Transform(pos, palette[(int)b.Indices.Z])
        + b.Weights.W * Vector3.Transform(pos, palette[(int)b.Indices.W]);

    /// <summary>
    /// Normals go through the upper 3x3 of each bone matrix, not its inverse transpose, so
    /// non-uniform bone scale skews them; the blend is normalized, so a zero blended normal yields
    /// NaN.
    /// </summary>
    public static Vector3 TransformNormal(Vector3 nrm, BoneBinding b, Matrix4x4[] palette) =>
        Vector3.Normalize(
            Vector3.Zero
            + b.Weights.X * Vector3.TransformNormal(nrm, palette[(int)b.Indices.X])
            + b.Weights.Y * Vector3.TransformNormal(nrm, palette[(int)b.Indices.Y])
            + b.Weights.Z * Vector3.TransformNormal(nrm, palette[(int)b.Indices.Z])
            + b.Weights.W * Vector3.TransformNormal(nrm, palette[(int)b.Indices.W]));
}
