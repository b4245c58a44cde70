/*
 * Maps a channel's JSON update manifest onto objects with System.Text.Json, binding each property
 * to an explicit camelCase key; the root holds channel metadata and a list of releases.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Spine.Service.AppUpdate;

/// <summary>Update manifest describing the releases of a distribution channel.</summary>
public sealed class AppUpdateManifest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [JsonPropertyName("packageId")]
    public string? PackageId { get; set; }

    /// <summary>
    /// Null when the key is absent, so callers must handle both null and an empty list.
    /// </summary>
    [JsonPropertyName("releases")]
    public List<AppUpdateManifestRelease>? Releases { get; set; }
}

public sealed class AppUpdateManifestRelease
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    /// <summary>
    /// Non-nullable numbers stay 0 when their key is missing, so a zero VersionCode, Size or
    /// MinSdkVersion can mean "not supplied".
    /// </summary>
    [JsonPropertyName("versionCode")]
    public long VersionCode { get; set; }

    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("signerSha256")]
    public string? SignerSha256 { get; set; }

    [JsonPropertyName("minSdkVersion")]
    public int MinSdkVersion { get; set; }

    /// <summary>
    /// Kept as raw text; no date parsing happens here.
    /// </summary>
    [JsonPropertyName("releasedAt")]
    public string? ReleasedAt { get; set; }

    [JsonPropertyName("abi")]
    public string? Abi { get; set; }
}
