namespace Spine.Service.HandVisualization.Skinning;

/// <summary>
/// 임의의 모델(현재는 손 글러브 GLB)의 GPU 스키닝 렌더링에 필요한 에셋.
/// </summary>
public interface IModelAsset
{
    /// <summary>
    /// 모델의 Joint 노드 수 (= 이 에셋의 BonesUbo 슬롯 수).
    /// </summary>
    int BoneCount { get; }

    /// <summary>
    /// 바인드 포즈 기준 Inverse-Bind 행렬 (Joint 노드 순서).
    /// </summary>
    System.Numerics.Matrix4x4[] InverseBind { get; }

    /// <summary>
    /// 모든 프리미티브의 인터리브 정점 버퍼 (position vec3 + normal vec3 + joints vec4 + weights vec4).
    /// </summary>
    float[] InterleavedVertices { get; }

    /// <summary>
    /// 단일 uint32 인덱스 배열.
    /// </summary>
    uint[] Indices { get; }
}
