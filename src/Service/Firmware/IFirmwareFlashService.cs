namespace Spine.Service.Firmware;

/// <summary>
/// 펌웨어 플래싱 서비스 인터페이스
/// </summary>
public interface IFirmwareFlashService
{
    /// <summary>
    /// 포트를 통해 펌웨어 플래싱 수행
    /// </summary>
    Task<FirmwareFlashResult> FlashAsync(string portName, byte[] hexData, IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 이미 BOOT 모드인 디바이스에 포트 없이 직접 플래싱.
    /// </summary>
    Task<FirmwareFlashResult> RecoveryFlashAsync(byte[] hexData, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
}
