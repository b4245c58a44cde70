/*
 * Firmware calls keyed by serial number: check a serial and version, download the image as raw
 * bytes, and report a version. Each result comes wrapped in ApiResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Spine.Service.Communication.Http;

public interface IAtlasFirmwareService
{
    Task<ApiResult<AtlasSerialCheckResponse>> CheckSerialAsync(string serial, string version, CancellationToken ct = default);
    Task<ApiResult<byte[]>> DownloadFirmwareAsync(string serialNum, CancellationToken ct = default);
    Task<ApiResult<AtlasFirmwareReportResponse>> ReportFirmwareAsync(string serialNum, string version, CancellationToken ct = default);
}
