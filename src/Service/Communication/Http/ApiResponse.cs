/*
 * Maps the server's JSON envelope to properties; JsonPropertyName fixes each wire name, so the
 * mapping does not depend on serializer naming options.
 */
using System.Text.Json.Serialization;

namespace Spine.Service.Communication.Http;

/// <summary>
/// Enveloped answer: { success, error_code, message, data }.
/// </summary>
public class ApiResponse<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }
}
