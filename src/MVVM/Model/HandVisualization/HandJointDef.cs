using System.Numerics;

namespace Spine.MVVM.Model.HandVisualization;

/// <summary>
/// One link of a hand model as the 3-D view draws it: the link name, its node slot in the
/// world-transform array and its mesh.
/// </summary>
public sealed class HandJointDef
{
    /// <summary>Link name, e.g. <c>left_index_mcp</c>; matched to the hand library's output links ignoring case.</summary>
    public required string Name { get; init; }

    /// <summary>Index into the world transforms and the bone palette (0..defs.Length-1).</summary>
    public int NodeIndex { get; init; }

    /// <summary>STL file under <c>Assets/HandVisualization/meshes/{left,right}/</c>.</summary>
    public string? MeshFileName { get; init; }

    /// <summary>On-disk mesh that wins over the bundled one when it exists.</summary>
    public string? MeshFilePath { get; init; }

    /// <summary>Placement of the mesh in the link frame.</summary>
    public Matrix4x4 VisualOffset { get; init; } = Matrix4x4.Identity;

    /// <summary>
    /// One definition per output link of the hand library, in its order, each drawn with the
    /// bundled mesh named after the link.
    /// </summary>
    public static HandJointDef[] FromOutputLinks(IReadOnlyList<string> linkNames)
    {
        var defs = new HandJointDef[linkNames.Count];
        for (int i = 0; i < defs.Length; i++)
            defs[i] = new HandJointDef { Name = linkNames[i], NodeIndex = i, MeshFileName = $"{linkNames[i]}.stl" };
        return defs;
    }
}
