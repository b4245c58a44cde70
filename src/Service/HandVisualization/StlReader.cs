using System.Numerics;

namespace Spine.Service.HandVisualization;

/// <summary>
/// Pure binary-STL reader. No file-system or resource-loading coupling.
/// </summary>
public static class StlReader
{
    private const int HeaderSize = 80;
    private const int TriangleByteSize = 50; // 12×float32 + uint16

    /// <summary>
    /// Read a binary STL from a seekable stream, returning per-vertex positions and normals
    /// (each face contributes 3 vertices). Both arrays have the same length.
    /// </summary>
    public static (Vector3[] Positions, Vector3[] Normals) Read(Stream stream)
    {
        // Anything shorter than the 80-byte header plus the 4-byte count yields two empty arrays
        // instead of an error.
        if (stream.Length < HeaderSize + 4)
            return (Array.Empty<Vector3>(), Array.Empty<Vector3>());

        var header = new byte[HeaderSize];
        stream.ReadExactly(header, 0, HeaderSize);

        var countBuf = new byte[4];
        stream.ReadExactly(countBuf, 0, 4);
        // The count is read little-endian only on little-endian hosts, since BitConverter uses
        // machine byte order.
        var declaredCount = BitConverter.ToUInt32(countBuf, 0);
        var remaining = stream.Length - stream.Position;
        // Dividing remaining bytes by 50 avoids overflow; e.g. 1000 bytes allow at most 20
        // triangles. The second test keeps triangleCount * 3 within array limits.
        if (declaredCount > remaining / TriangleByteSize || declaredCount > Array.MaxLength / 3)
            throw new EndOfStreamException("STL triangle count exceeds the available data.");
        var triangleCount = (int)declaredCount;

        var positions = new Vector3[triangleCount * 3];
        var normals = new Vector3[triangleCount * 3];

        var buf = new byte[TriangleByteSize];
        for (var i = 0; i < triangleCount; i++)
        {
            stream.ReadExactly(buf, 0, TriangleByteSize);

            // Face normal, shared by all three vertices of the triangle.
            var faceNormal = new Vector3(
                BitConverter.ToSingle(buf, 0),
                BitConverter.ToSingle(buf, 4),
                BitConverter.ToSingle(buf, 8));

            for (var v = 0; v < 3; v++)
            {
                // Vertices follow the 12-byte normal at offsets 12, 24 and 36; bytes 48-49
                // (attribute count) are never read.
                var off = 12 + v * 12;
                positions[i * 3 + v] = new Vector3(
                    BitConverter.ToSingle(buf, off),
                    BitConverter.ToSingle(buf, off + 4),
                    BitConverter.ToSingle(buf, off + 8));
                // Flat shading: every vertex of a face gets the stored face normal, unnormalized
                // and as written in the file.
                normals[i * 3 + v] = faceNormal;
            }
        }

        return (positions, normals);
    }
}
