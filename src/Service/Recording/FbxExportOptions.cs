namespace Spine.Service.Recording;

/// <summary>
/// Parameters for FBX export.
/// </summary>
public readonly record struct FbxExportOptions(
    FbxTargetEngine Engine,
    HandExportSelection Hands);
