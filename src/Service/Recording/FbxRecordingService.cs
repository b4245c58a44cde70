using Spine.MVVM.Model.Glove;

namespace Spine.Service.Recording;

/// <summary>
/// Which hands are written to an FBX export.
/// </summary>
public enum HandExportSelection
{
    Both,
    LeftOnly,
    RightOnly
}

/// <summary>
/// Rotation order used to turn quaternions into Euler angles on export.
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
