/*
 * Sends API requests for derived services and turns every outcome into either a deserialized
 * result or an ApiException. CreateRequest builds a message with an optional bearer token.
 * SendAsync sends it, and on a 401 for a bearer request asks TryRefreshTokenAsync for new tokens,
 * then replays a buffered copy once with the latest token. The response body is first read as a
 * success/error_code/message envelope and only then as the caller's type, and a token-reuse code
 * logs the user out and broadcasts a session-invalidated message. The shared IUserService holds
 * the current tokens, and one static lock lets only one refresh run at a time across all
 * instances.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Spine.Service.Localization;
using Spine.Service.User;

namespace Spine.Service.Communication.Http;

public abstract class ApiServiceBase
{
    /// <summary>
    /// Static, so only one refresh runs at a time across every ApiServiceBase instance; callers
    /// that queue behind it find the token already updated instead of refreshing again.
    /// </summary>
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);

    protected readonly HttpClient Client;
    protected readonly IUserService UserService;
    protected readonly ILocalizationService LocalizationService;

    /// <summary>
    /// Lenient view of the common envelope: every member is nullable, so a body without these keys,
    /// or of another shape, leaves them null rather than implying failure, and Success counts only
    /// when it is explicitly false.
    /// </summary>
    private sealed class ApiBodyMeta
    {
        [JsonPropertyName("success")]
        public bool? Success { get; set; }

        [JsonPropertyName("error_code")]
        public string? ErrorCode { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    protected ApiServiceBase(HttpClient client, IUserService userService, ILocalizationService localizationService)
    {
        Client = client;
        UserService = userService;
        LocalizationService = localizationService;
    }

    /// <summary>
    /// A blank or whitespace token adds no Authorization header, which also makes SendAsync skip
    /// auto-refresh for the request. Content is attached as given, so it is disposed along with the
    /// request.
    /// </summary>
    protected HttpRequestMessage CreateRequest(HttpMethod method, string url, string? accessToken = null, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        }

        if (content != null)
        {
            request.Content = content;
        }

        return request;
    }

    /// <summary>
    /// The caller keeps ownership of request; only the response and the internal replay copy are
    /// disposed here. Every failure surfaces as ApiException: for example, a dropped connection
    /// becomes NetworkError with status 0, and a 200 whose body can't be read as TResponse becomes
    /// InternalServerError.
    /// </summary>
    protected async Task<TResponse> SendAsync<TResponse>(HttpRequestMessage request, bool allowAutoRefresh = true)
    {
        HttpResponseMessage? response = null;
        HttpRequestMessage? replayRequest = null;

        try
        {
            bool requestHasBearerToken = HasBearerToken(request);
            // Remembered so TryRefreshTokenAsync can tell whether another caller has already
            // replaced this token.
            string? failedAccessToken = request.Headers.Authorization?.Parameter;

            if (allowAutoRefresh && requestHasBearerToken)
            {
                // Copied before the first send, because a sent HttpRequestMessage cannot be sent
                // again and its body is buffered into bytes here so it can be resent.
                replayRequest = await CloneHttpRequestMessageAsync(request);
            }

            response = await Client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            // Only a 401 triggers a refresh; a 403, or a request without a bearer token, goes
            // straight to the error handling below.
            if (allowAutoRefresh && requestHasBearerToken && response.StatusCode == System.Net.HttpStatusCode.Unauthorized && replayRequest != null)
            {
                var refreshed = await TryRefreshTokenAsync(failedAccessToken);
                if (refreshed)
                {
                    // Disposed before response is reassigned, since the finally block only sees
                    // the replay's response.
                    response.Dispose();

                    // Build a fresh replay from the captured shadow copy so replay count
                    // is always exactly one and content can be safely resent after refresh.
                    using var refreshedReplayRequest = await CloneHttpRequestMessageAsync(replayRequest);
                    // If the user service has no access token, the clone keeps the old
                    // Authorization header.
                    ApplyLatestAccessToken(refreshedReplayRequest);
                    response = await Client.SendAsync(refreshedReplayRequest);
                    body = await response.Content.ReadAsStringAsync();
                }
            }

            string lang = LocalizationService.CurrentLanguageCode;

            ApiBodyMeta? meta = null;
            // Parse errors are swallowed so non-JSON bodies fall through to the status-code checks
            // with meta left null.
            try { meta = JsonSerializer.Deserialize<ApiBodyMeta>(body, ApiJson.Default); } catch { }

            // Checked before the status code, so this error code logs the user out even on a 2xx
            // response.
            if (meta?.ErrorCode == ApiErrorCode.TokenReuseDetected)
            {
                UserService.Logout();
                WeakReferenceMessenger.Default.Send(new SessionInvalidatedMessage(ApiErrorCode.TokenReuseDetected));
                throw new ApiException(ApiErrorCode.TokenReuseDetected, (int)response.StatusCode, lang, meta.Message);
            }

            // The server's error_code wins; without one the status is mapped, e.g. a 404 with an
            // empty body yields NotFound.
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(
                    !string.IsNullOrWhiteSpace(meta?.ErrorCode) ? meta.ErrorCode : MapHttpStatusToErrorCode(response.StatusCode),
                    (int)response.StatusCode,
                    lang,
                    meta?.Message
                );
            }

            // A 2xx response with success set to false still fails, and a missing error_code falls
            // back to InternalServerError.
            if (meta != null && meta.Success == false)
            {
                throw new ApiException(
                    !string.IsNullOrWhiteSpace(meta.ErrorCode) ? meta.ErrorCode : ApiErrorCode.InternalServerError,
                    (int)response.StatusCode,
                    lang,
                    meta.Message
                );
            }

            TResponse? result = default;
            // The same body read as the envelope above is now read as the caller's type; a literal
            // null body or a parse error ends in the null check below.
            try { result = JsonSerializer.Deserialize<TResponse>(body, ApiJson.Default); } catch { }

            if (result == null)
            {
                throw new ApiException(ApiErrorCode.InternalServerError, (int)response.StatusCode, lang);
            }

            return result;
        }
        catch (ApiException)
        {
            // Rethrown unchanged so the errors built above aren't rewrapped by the general handler
            // below.
            throw;
        }
        catch (HttpRequestException ex)
        {
            string lang = LocalizationService.CurrentLanguageCode;
            throw new ApiException(ApiErrorCode.NetworkError, 0, lang, ex.Message);
        }
        catch (TaskCanceledException ex)
        {
            string lang = LocalizationService.CurrentLanguageCode;
            // Covers HttpClient timeouts as well as cancellation, both reported as network
            // failures with status 0.
            throw new ApiException(ApiErrorCode.NetworkError, 0, lang, ex.Message);
        }
        catch (Exception ex)
        {
            string lang = LocalizationService.CurrentLanguageCode;
            // Any other failure maps to InternalServerError with status 0.
            throw new ApiException(ApiErrorCode.InternalServerError, 0, lang, ex.Message);
        }
        finally
        {
            response?.Dispose();
            replayRequest?.Dispose();
        }
    }

    /// <summary>
    /// Status 0 marks a transport-level failure and is reported as 503: a NetworkError with status
    /// 0 gives a 503 result, while a 404 error stays 404.
    /// </summary>
    protected static ApiResult<T> FailFromException<T>(ApiException ex)
    {
        return ApiResult<T>.Fail((System.Net.HttpStatusCode)(ex.HttpStatusCode > 0 ? ex.HttpStatusCode : 503), ex.UserMessage, null);
    }

    /// <summary>
    /// The scheme comparison ignores case, and a Bearer header with a blank parameter doesn't
    /// count.
    /// </summary>
    private static bool HasBearerToken(HttpRequestMessage request)
    {
        return request.Headers.Authorization != null
            && string.Equals(request.Headers.Authorization.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(request.Headers.Authorization.Parameter);
    }

    /// <summary>
    /// Only four statuses get specific codes; anything else, including 400 and 500, becomes
    /// InternalServerError.
    /// </summary>
    private static string MapHttpStatusToErrorCode(System.Net.HttpStatusCode statusCode)
    {
        return statusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => ApiErrorCode.Unauthorized,
            System.Net.HttpStatusCode.Forbidden => ApiErrorCode.Forbidden,
            System.Net.HttpStatusCode.NotFound => ApiErrorCode.NotFound,
            System.Net.HttpStatusCode.UnprocessableEntity => ApiErrorCode.ValidationError,
            _ => ApiErrorCode.InternalServerError
        };
    }

    /// <summary>
    /// Returns true when a usable access token now exists, whether it was fetched here or by a
    /// concurrent caller. Only a 401 or 403 from the refresh endpoint logs the user out.
    /// </summary>
    private async Task<bool> TryRefreshTokenAsync(string? failedAccessToken)
    {
        // Cheap check outside the lock, so sessions without a refresh token don't queue behind a
        // running refresh.
        if (string.IsNullOrWhiteSpace(UserService.RefreshToken))
        {
            return false;
        }

        await RefreshLock.WaitAsync();
        try
        {
            // Another request may have already completed refresh while this request waited.
            if (!string.IsNullOrWhiteSpace(UserService.AccessToken)
                && !string.IsNullOrWhiteSpace(failedAccessToken)
                && !string.Equals(UserService.AccessToken, failedAccessToken, StringComparison.Ordinal))
            {
                return true;
            }

            // Read again under the lock, since a concurrent refresh or logout may have replaced
            // it.
            var refreshToken = UserService.RefreshToken;
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return false;
            }

            var payload = new RefreshRequest { refresh_token = refreshToken };
            var payloadJson = JsonSerializer.Serialize(payload, ApiJson.Default);

            using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            // Sent without a bearer token and through Client directly rather than SendAsync, so a
            // failing refresh can't start another refresh.
            using var refreshRequest = CreateRequest(HttpMethod.Post, "api/auth/refresh", content: content);
            using var refreshResponse = await Client.SendAsync(refreshRequest);

            var refreshBody = await refreshResponse.Content.ReadAsStringAsync();
            ApiResponse<RefreshResponse>? refreshBodyEnvelope = null;
            try { refreshBodyEnvelope = JsonSerializer.Deserialize<ApiResponse<RefreshResponse>>(refreshBody, ApiJson.Default); } catch { }
            // The server rejected the refresh token itself, so the session is ended; the
            // envelope's error_code, if present, becomes the broadcast reason.
            if (refreshResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized
                || refreshResponse.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                string reason = refreshBodyEnvelope?.ErrorCode ?? ApiErrorCode.SessionExpired;
                UserService.Logout();
                WeakReferenceMessenger.Default.Send(new SessionInvalidatedMessage(reason));
                return false;
            }
            RefreshResponse? refreshData = refreshBodyEnvelope?.Data;

            // Other failures (such as a 5xx, missing data or success not true) return false
            // without logging out, so the original 401 reaches the caller.
            if (!refreshResponse.IsSuccessStatusCode || refreshBodyEnvelope?.Success != true || refreshData == null)
            {
                return false;
            }

            // Both tokens must be present before UpdateTokens replaces the stored pair; a partial
            // response leaves the current tokens untouched.
            if (string.IsNullOrWhiteSpace(refreshData.access_token) || string.IsNullOrWhiteSpace(refreshData.refresh_token))
            {
                return false;
            }

            UserService.UpdateTokens(refreshData.access_token, refreshData.refresh_token, refreshData.token_type);
            return true;
        }
        catch (Exception)
        {
            // Network or parsing errors during the refresh count as not refreshed, and the stored
            // tokens are left as they were.
            return false;
        }
        finally
        {
            // Released in finally so an exception can't leave later refreshes waiting forever.
            RefreshLock.Release();
        }
    }

    private void ApplyLatestAccessToken(HttpRequestMessage request)
    {
        if (!string.IsNullOrWhiteSpace(UserService.AccessToken))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", UserService.AccessToken);
        }
    }

    /// <summary>
    /// Copies the method, URI, version and headers, and buffers the body into a ByteArrayContent
    /// with its content headers, so the copy no longer depends on the original's content stream.
    /// Request options are not copied.
    /// </summary>
    private static async Task<HttpRequestMessage> CloneHttpRequestMessageAsync(HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };

        // TryAddWithoutValidation copies header values as they are, without parsing them again.
        foreach (var header in request.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (request.Content != null)
        {
            var contentBytes = await request.Content.ReadAsByteArrayAsync();
            var bodyClone = new ByteArrayContent(contentBytes);
            foreach (var header in request.Content.Headers)
            {
                bodyClone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            clone.Content = bodyClone;
        }

        return clone;
    }

    /// <summary>
    /// Keeps the first and last six characters, so a 20-character token shows six characters,
    /// '...', then six more; a token of 12 or fewer characters becomes '***' so it isn't almost
    /// fully shown.
    /// </summary>
    private static string MaskToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return "(null)";
        }

        if (token.Length <= 12)
        {
            return "***";
        }

        return $"{token[..6]}...{token[^6..]}";
    }

    /// <summary>
    /// Flattens line breaks and caps the length: a 500-character body returns its first 300
    /// characters plus '...'.
    /// </summary>
    private static string TrimForLog(string? text, int maxLength = 300)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "(empty)";
        }

        var normalized = text.Replace(Environment.NewLine, " ");
        return normalized.Length <= maxLength
            ? normalized
            : normalized[..maxLength] + "...";
    }
}
