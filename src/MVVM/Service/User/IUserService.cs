/*
 * Holds the user's identity, tokens, permissions and session mode, and raises UserChanged. A
 * session is set either from a login response or from an offline lease payload.
 */
using Spine.MVVM.Model.Offline;
using Spine.MVVM.Service.Communication.Http;

namespace Spine.MVVM.Service.User;

/// <summary>
/// Names the session kinds: none, an online token session, or an offline lease.
/// </summary>
public enum AuthSessionMode
{
	None,
	OnlineJwt,
	OfflineLease
}

public interface IUserService
{
	string UserName { get; }
	string UserEmail { get; }
	string Organization { get; }
	string OrganizationCode { get; }
	string AccessToken { get; }
	string RefreshToken { get; }
	int? UserId { get; }
	bool IsOrgAdmin { get; }
	bool IsEmailVerified { get; }
	string Status { get; }

	AuthSessionMode SessionMode { get; }
	IReadOnlyList<string> Permissions { get; }
	/// <summary>
	/// Both offline expiry times are nullable, so callers must allow for a missing value.
	/// </summary>
	DateTime? OfflineLeaseExpiresAtUtc { get; }
	DateTime? OfflineLicenseExpiresAtUtc { get; }

	bool IsLoggedIn { get; }

	event Action UserChanged;

	void SetLoginSession(LoginResponse response);
	/// <summary>
	/// tokenType defaults to null, so callers may pass only the two tokens.
	/// </summary>
	void UpdateTokens(string accessToken, string refreshToken, string tokenType = null);
	void ApplyProfile(UserProfileResponse profile);

	void ApplyLeasePayload(OfflineLeasePayload payload);
	void RestoreOfflineLeaseSession(OfflineLeasePayload payload);
	bool HasPermission(string permissionCode);
	void Logout();
}
