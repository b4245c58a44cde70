/*
 * Wraps three Atlas device endpoints: serial check, firmware download and firmware version report.
 * The check and report calls serialize a request model to JSON, send it with the current access
 * token through the base SendAsync, and turn any ApiException into a failed ApiResult. The
 * download instead calls HttpClient directly to get raw bytes, so it skips envelope parsing and
 * token auto-refresh, and it logs each step through the log manager.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Spine.Common.Enums;
using Spine.Service.Diagnostics;
using Spine.Service.Localization;
using Spine.Service.User;

namespace Spine.Service.Communication.Http;

// POST /atlas/serial/check  request
public class AtlasSerialCheckRequest
{
    [JsonPropertyName("serial")]
    public string Serial { get; set; } = string.Empty;
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;
}

// POST /atlas/serial/check  response
public class AtlasSerialCheckResponse
{
    /// <summary>
    /// Stays false if the response leaves the key out.
    /// </summary>
    [JsonPropertyName("valid")]
    public bool Valid { get; set; }
    [JsonPropertyName("device_type")]
    public string? DeviceType { get; set; }
    /// <summary>
    /// Nullable, so it stays null when the response leaves it out.
    /// </summary>
    [JsonPropertyName("needs_update")]
    public bool? NeedsUpdate { get; set; }
    [JsonPropertyName("latest_version")]
    public string? LatestVersion { get; set; }
}

// PATCH /atlas/device/{serial_num}/firmware  request
public class AtlasFirmwareReportRequest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;
}

// PATCH /atlas/device/{serial_num}/firmware  response
public class AtlasFirmwareReportResponse
{
    [JsonPropertyName("serial_number")]
    public string SerialNumber { get; set; } = string.Empty;
    /// <summary>
    /// Kept as a string; no date parsing happens here.
    /// </summary>
    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; set; } = string.Empty;
}

/// <summary>
/// API and network errors come back as failed ApiResults; only cancellation of the download escapes
/// as an exception.
/// </summary>
public class AtlasFirmwareService : ApiServiceBase, IAtlasFirmwareService
{
    private readonly ILogManager _logManager;

    public AtlasFirmwareService(HttpClient client, IUserService userService, ILocalizationService localizationService, ILogManager logManager)
        : base(client, userService, localizationService)
    {
        _logManager = logManager;
    }

    /// <summary>
    /// A successful call is reported as 200 whatever 2xx status the server sent.
    /// </summary>
    public async Task<ApiResult<AtlasSerialCheckResponse>> CheckSerialAsync(string serial, string version, CancellationToken ct = default)
    {
        var payload = new AtlasSerialCheckRequest { Serial = serial, Version = version };
        var payloadJson = JsonSerializer.Serialize(payload, ApiJson.Default);

        using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
        // The content and request are disposed when the method returns, after SendAsync has
        // finished with them.
        using var request = CreateRequest(HttpMethod.Post, "atlas/serial/check", UserService.AccessToken, content);

        try
        {
            var result = await SendAsync<AtlasSerialCheckResponse>(request);
            return ApiResult<AtlasSerialCheckResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<AtlasSerialCheckResponse>(ex);
        }
    }

    public async Task<ApiResult<byte[]>> DownloadFirmwareAsync(string serialNum, CancellationToken ct = default)
    {
        // The serial is escaped, so characters such as '/' or spaces can't change the path.
        string url = $"atlas/build/{Uri.EscapeDataString(serialNum)}/download";

        _logManager.AddLog(
            $"[FW DL] Request started → GET {url}  SerialNum={serialNum}",
            LogSource.Firmware, LogLevel.Info);

        // No body is sent, and because the base SendAsync isn't used an expired token ends as a
        // 401 failure result instead of a refresh.
        using var request = CreateRequest(HttpMethod.Get, url, UserService.AccessToken, null);

        try
        {
            // The token is passed on here, so the caller can cancel the download mid-transfer.
            using var response = await Client.SendAsync(request, ct);

            // ContentLength is null when the server sends no length header, which is logged as
            // (unknown).
            _logManager.AddLog(
                $"[FW DL] Response received ← HTTP {(int)response.StatusCode}  Content-Length={response.Content.Headers.ContentLength?.ToString() ?? "(unknown)"}",
                LogSource.Firmware, LogLevel.Info);

            if (!response.IsSuccessStatusCode)
            {
                // The whole error body is read and logged before the failure is returned with the
                // real status code.
                string body = await response.Content.ReadAsStringAsync(ct);
                _logManager.AddLog(
                    $"[FW DL] Download failed ← HTTP {(int)response.StatusCode}  body={body}",
                    LogSource.Firmware, LogLevel.Error);
                return ApiResult<byte[]>.Fail(response.StatusCode, $"Firmware download failed (HTTP {(int)response.StatusCode})");
            }

            var data = await response.Content.ReadAsByteArrayAsync(ct);

            // Log PID patterns in the downloaded firmware
            try
            {
                // Decodes the image as ASCII and upper-cases it, so the two fixed patterns match
                // regardless of case. The result only goes to the log and doesn't change the
                // returned data.
                string ascii = System.Text.Encoding.ASCII.GetString(data).ToUpperInvariant();
                bool foundGlovePid    = ascii.Contains("FCE4");
                bool foundReceiverPid = ascii.Contains("55E4");
                _logManager.AddLog(
                    $"[FW DL] Download completed ← {data.Length:N0} bytes  glovePID(FCE4)={foundGlovePid}  receiverPID(55E4)={foundReceiverPid}",
                    LogSource.Firmware, LogLevel.Info);
            }
            catch (Exception pidEx)
            {
                _logManager.AddLog($"[FW DL] PID pattern search exception: {pidEx.Message}", LogSource.Firmware, LogLevel.Warning);
            }

            return ApiResult<byte[]>.Success(HttpStatusCode.OK, data);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including HttpClient timeouts, goes to the caller instead of becoming
            // a failed result.
            throw;
        }
        catch (Exception ex)
        {
            _logManager.AddLog(
                $"[FW DL] Exception occurred: {ex.GetType().Name} - {ex.Message}",
                LogSource.Firmware, LogLevel.Error);
            // Any other error, such as a network failure, is reported as 503 with the exception
            // message.
            return ApiResult<byte[]>.Fail(HttpStatusCode.ServiceUnavailable, ex.Message);
        }
    }

    /// <summary>
    /// Same flow as CheckSerialAsync, but uses PATCH with the escaped serial in the path, and
    /// version is the only body field.
    /// </summary>
    public async Task<ApiResult<AtlasFirmwareReportResponse>> ReportFirmwareAsync(string serialNum, string version, CancellationToken ct = default)
    {
        var payload = new AtlasFirmwareReportRequest { Version = version };
        var payloadJson = JsonSerializer.Serialize(payload, ApiJson.Default);

        using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
        using var request = CreateRequest(HttpMethod.Patch, $"atlas/device/{Uri.EscapeDataString(serialNum)}/firmware", UserService.AccessToken, content);

        try
        {
            var result = await SendAsync<AtlasFirmwareReportResponse>(request);
            return ApiResult<AtlasFirmwareReportResponse>.Success(HttpStatusCode.OK, result);
        }
        catch (ApiException ex)
        {
            return FailFromException<AtlasFirmwareReportResponse>(ex);
        }
    }
}
