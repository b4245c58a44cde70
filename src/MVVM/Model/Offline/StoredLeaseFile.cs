namespace Spine.MVVM.Model.Offline;

/// <summary>
/// The signed lease as kept on disk: the server's base64 payload and signature, and the public key
/// (PEM) with its SHA-256 (lower-case hex) that verify it offline.
/// </summary>
public class StoredLeaseFile
{
    public string? Payload { get; set; }
    public string? Signature { get; set; }
    public string? LeaseExpUtc { get; set; }
    public string? LicenseExpUtc { get; set; }
    public string? PublicKeyPem { get; set; }
    public string? PublicKeySha256 { get; set; }
    public DateTime SavedAtUtc { get; set; }
}
