using System.Threading.Tasks;

namespace Spine.MVVM.Service.Communication.Http;

/// <summary>
/// Each firmware call takes the device serial as its key, and the cancellation token is optional.
/// </summary>
public interface IAtlasFirmwareService
{
    /// <summary>
    /// 일련번호와 현재 버전을 전송하여 펌웨어 최신 여부를 확인합니다.
    /// </summary>
    Task<ApiResult<AtlasSerialCheckResponse>> CheckSerialAsync(string serial, string version, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// 일련번호를 이용하여 펌웨어 바이너리 파일을 다운로드합니다.
    /// </summary>
    Task<ApiResult<byte[]>> DownloadFirmwareAsync(string serialNum, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// 펌웨어 다운로드 완료 후 버전 결과를 서버에 보고합니다.
    /// </summary>
    Task<ApiResult<AtlasFirmwareReportResponse>> ReportFirmwareAsync(string serialNum, string version, System.Threading.CancellationToken ct = default);
}
