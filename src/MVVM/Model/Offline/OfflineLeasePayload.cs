/*
 * Target for deserialising the lease JSON. The attributes map its snake_case keys onto these
 * properties, and a payload that omits permissions keeps an empty list instead of null.
 */
using System.Text.Json.Serialization;

namespace Spine.MVVM.Model.Offline;

/// <summary>
/// The JSON inside a lease payload (base64 of UTF-8 JSON).
/// </summary>
public class OfflineLeasePayload
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("hwid")]
    public string? Hwid { get; set; }

    [JsonPropertyName("lease_exp")]
    public DateTime? LeaseExpUtc { get; set; }

    [JsonPropertyName("license_exp")]
    public DateTime? LicenseExpUtc { get; set; }

    [JsonPropertyName("permissions")]
    public List<string> Permissions { get; set; } = new();
}
