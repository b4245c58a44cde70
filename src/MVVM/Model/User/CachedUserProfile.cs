namespace Spine.MVVM.Model.User;

/// <summary>
/// Local copy of the server profile (UserProfileResponse) and when it was cached.
/// </summary>
public class CachedUserProfile
{
    public int UserId { get; set; }
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public bool IsEmailVerified { get; set; }
    public string? OrgName { get; set; }
    public string? OrgCode { get; set; }
    public bool IsOrgAdmin { get; set; }
    public string? Status { get; set; }
    public DateTime CachedAtUtc { get; set; }
}
