namespace Spine.Service.Recording;

/// <summary>
/// FBX 导出的目标引擎。
/// </summary>
public enum FbxTargetEngine
{
    /// <summary>
    /// Explicit values keep each engine's number fixed even if members are reordered.
    /// </summary>
    Unreal = 0,
    Unity = 1,
}
