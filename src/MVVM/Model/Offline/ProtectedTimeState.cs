namespace Spine.MVVM.Model.Offline;

/// <summary>
/// Time record kept (encrypted) for the current lease.
/// </summary>
public class ProtectedTimeState
{
    public string LeaseFingerprint { get; set; } = string.Empty;
    public DateTime MaxSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public DateTime LastTrustedUtc { get; set; }
    public DateTime SavedAtUtc { get; set; }
}
