/*
 * Outcome of a protected-time check: success, or failure carrying a localisation key in ErrorKey.
 */
namespace Spine.MVVM.Model.Offline;

public class ProtectedTimeValidationResult
{
    public bool IsValid { get; init; }
    public string? ErrorKey { get; init; }

    public static ProtectedTimeValidationResult Success() => new() { IsValid = true };

    public static ProtectedTimeValidationResult Fail(string key) => new() { ErrorKey = key };
}
