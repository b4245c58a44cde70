namespace Spine.Service.Firmware;

/// <summary>
/// AXIS 펌웨어 업데이트 서비스 인터페이스
/// 글러브 / 리시버 펌웨어 버전 조회 + 업데이트를 담당.
/// </summary>
public interface IAxisFirmwareUpdateService
{
    /// <summary>
    /// 번들된 펌웨어 버전 문자열을 반환합니다.
    /// </summary>
    /// <param name="isReceiver">리시버 여부 (true=리시버, false=글러브)</param>
    /// <returns>버전 문자열 또는 null</returns>
    string? GetBundledFirmwareVersion(bool isReceiver);

    /// <summary>
    /// AXIS 글러브 펌웨어 업데이트를 실행합니다.
    /// </summary>
    /// <param name="portName">대상 포트</param>
    /// <param name="progress">진행률 콜백</param>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <returns>업데이트 결과</returns>
    Task<FirmwareFlashResult> UpdateGloveAsync(string portName, IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// AXIS 리시버 펌웨어 업데이트를 실행합니다.
    /// </summary>
    /// <param name="portName">대상 포트</param>
    /// <param name="progress">진행률 콜백</param>
    /// <param name="cancellationToken">취소 토큰</param>
    /// <returns>업데이트 결과</returns>
    Task<FirmwareFlashResult> UpdateReceiverAsync(string portName, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
}
