using System.Text.Json;

namespace Spine.Service.Communication.Http;

/// <summary>
/// Shared serializer options. DTO property names already match the wire (snake_case or
/// attributes), so no naming policy is set.
/// </summary>
public static class ApiJson
{
    public static readonly JsonSerializerOptions Default = new() { PropertyNameCaseInsensitive = true };
}
