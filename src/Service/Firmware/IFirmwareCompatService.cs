namespace Spine.Service.Firmware;

/// <summary>
/// SPINE ↔ AXIS 펌웨어 호환성 평가 서비스 인터페이스.
/// </summary>
public interface IFirmwareCompatService
{
    /// <summary>
    /// 현재 SPINE 버전
    /// </summary>
    string SpineVersion { get; }

    /// <summary>
    /// 이 SPINE에서 지원하고 배포하는 AXIS 글러브 펌웨어 버전 리스트
    /// </summary>
    IReadOnlyList<string> SupportedGloveVersions { get; }

    /// <summary>
    /// 이 SPINE에서 지원하고 배포하는 AXIS 리시버 펌웨어 버전 리스트
    /// </summary>
    IReadOnlyList<string> SupportedReceiverVersions { get; }

    /// <summary>
    /// 글러브 펌웨어 버전이 호환 리스트에 포함되는지 판단.
    /// </summary>
    /// <param name="version">글러브에서 조회한 버전</param>
    bool IsGloveVersionCompatible(string version);

    /// <summary>
    /// 리시버 펌웨어 버전이 리시버 호환 리스트에 포함되는지 판단.
    /// </summary>
    bool IsReceiverVersionCompatible(string version);
}
