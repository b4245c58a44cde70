namespace Spine.Service.HandVisualization.Skinning;

/// <summary>
/// GPU 스키닝 렌더링 정점 배치에 관한 전역 상수.
/// 정점 배치: position vec3 + normal vec3 + joints vec4 + weights vec4.
/// </summary>
public static class ModelVertex
{
    /// <summary>
    /// 인터리브 정점 하나당 float 수 = position + normal + joints + weights = 14
    /// </summary>
    public const int FloatsPerVertex = 14; // position + normal + joints + weights (each vec3/vec4)
}
