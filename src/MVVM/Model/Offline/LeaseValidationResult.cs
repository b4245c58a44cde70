namespace Spine.MVVM.Model.Offline;

/// <summary>
/// Result of verifying a stored lease; on failure a localisation key (with arguments) or a text.
/// </summary>
public class LeaseValidationResult
{
    public bool IsValid { get; init; }
    public OfflineLeasePayload? Payload { get; init; }
    public string? FailReasonKey { get; init; }
    public object[]? FailReasonArgs { get; init; }
    public string? FailReason { get; init; }

    public static LeaseValidationResult Valid(OfflineLeasePayload payload) => new() { IsValid = true, Payload = payload };

    public static LeaseValidationResult Fail(string key, params object[] args) => new() { FailReasonKey = key, FailReasonArgs = args };
}
