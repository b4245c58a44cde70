using System.Net;

namespace Spine.Service.Communication.Http;

/// <summary>
/// Outcome of one API call: the data on success, otherwise a message or a localisation key with
/// its arguments.
/// </summary>
public class ApiResult<T>
{
    public bool IsSuccess { get; init; }
    public HttpStatusCode StatusCode { get; init; }
    public T? Data { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorMessageKey { get; init; }
    /// <summary>
    /// May be null when the key has no placeholders.
    /// </summary>
    public object[]? ErrorMessageArgs { get; init; }

    public static ApiResult<T> Success(HttpStatusCode statusCode, T data) =>
        new() { IsSuccess = true, StatusCode = statusCode, Data = data };

    public static ApiResult<T> Fail(HttpStatusCode statusCode, string? message, string? key = null, params object[]? args) =>
        new() { IsSuccess = false, StatusCode = statusCode, ErrorMessage = message, ErrorMessageKey = key, ErrorMessageArgs = args };
}
