namespace Spine.Service.Device;

/// <summary>
/// Linux udev 권한 규칙 설치 서비스
///
/// Linux 앱이 /dev/hidraw* / /dev/ttyACM* 를 비-root로 열 수 있도록
/// 권한 규칙 파일을 /etc/udev/rules.d 에 설치합니다.
/// 다른 OS에서는 IsSetupRequired() = false 로 no-op.
/// </summary>
public interface ILinuxUdevSetupService
{
    /// <summary>
    /// 설치가 권장되는 상태인지 확인 (Linux 전용)
    /// </summary>
    bool IsSetupRequired();

    /// <summary>
    /// udev 규칙 파일 설치
    /// </summary>
    /// <returns>설치 성공 여부</returns>
    Task<bool> InstallRulesAsync();
}
