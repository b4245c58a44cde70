namespace Spine.Service.Recording;

/// <summary>
/// Per-hand export selection.
/// </summary>
public readonly record struct HandExportSelection(bool Left, bool Right);

/// <summary>
/// Parameters for FBX export.
/// </summary>
public readonly record struct FbxExportOptions(
    FbxTargetEngine Engine,
    HandExportSelection Hands);
