namespace Spine.Service.HandSDK;

/// <summary>
/// AGA Hand SDK를 사용하여 손 모션 데이터를 처리하는 인터페이스
/// </summary>
public interface IAGAHandService : IDisposable
{
    /// <summary>
    /// 기본 손 모션 데이터를 처리하여 보정된 데이터를 반환합니다
    /// </summary>
    /// <param name="rawData">기본 손 모션 데이터 (25개의 float 값)</param>
    /// <param name="isLeftHand">왼손 여부</param>
    /// <returns>보정된 손 모션 데이터</returns>
    float[] Process(float[] rawData, bool isLeftHand);
}
