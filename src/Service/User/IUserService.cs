using Spine.Service.Communication.Http;
using Spine.MVVM.Model.Offline;

namespace Spine.Service.User;

/// <summary>
/// 사용자 서비스 인터페이스
/// 로그인 상태, 사용자 정보 관리
/// </summary>
public interface IUserService
{
    #region 사용자 정보

    /// <summary>
    /// Values are filled by SetLoginSession, ApplyProfile or the lease payload methods, depending
    /// on SessionMode.
    /// </summary>
    string UserName { get; }
    string UserEmail { get; }
    string Organization { get; }
    string OrganizationCode { get; }
    string AccessToken { get; }
    string RefreshToken { get; }
    /// <summary>
    /// Null when no user id has been set.
    /// </summary>
    int? UserId { get; }
    bool IsOrgAdmin { get; }
    bool IsEmailVerified { get; }
    string Status { get; }
    AuthSessionMode SessionMode { get; }
    IReadOnlyList<string> Permissions { get; }
    /// <summary>
    /// Lease and licence expiry times are in UTC.
    /// </summary>
    DateTime? OfflineLeaseExpiresAtUtc { get; }
    DateTime? OfflineLicenseExpiresAtUtc { get; }

    #endregion

    #region 비즈니스 상태

    /// <summary>
    ///  현재 유저의 로그인상태
    /// </summary>
    bool IsLoggedIn { get; }

    /// <summary>
    /// 개인정보 처리방침 동의 여부.
    /// </summary>
    bool PrivacyAgreed { get; }

    /// <summary>
    /// PrivacyAgreed가 서버 Profile 값인지(true) 로컬 폴백인지(false)
    /// </summary>
    bool PrivacyAgreedResolved { get; }

    #endregion

    #region 이벤트

    /// <summary>
    /// Raised when login state or user data changes.
    /// </summary>
    event Action? UserChanged;

    #endregion

    #region 메서드

    /// <summary>
    /// Starts an online session from the server's login response.
    /// </summary>
    void SetLoginSession(LoginResponse response);
    /// <summary>
    /// Replaces the tokens after a refresh; tokenType may be omitted.
    /// </summary>
    void UpdateTokens(string accessToken, string refreshToken, string? tokenType = null);
    void ApplyProfile(UserProfileResponse profile);
    void ApplyLeasePayload(OfflineLeasePayload payload);
    /// <summary>
    /// Starts a session from a stored lease without contacting the server.
    /// </summary>
    void RestoreOfflineLeaseSession(OfflineLeasePayload payload);
    /// <summary>
    /// Looks up a code in Permissions.
    /// </summary>
    bool HasPermission(string permissionCode);
    void Logout();

    /// <summary>
    /// 개인정보 처리방침 동의 상태 저장.
    /// </summary>
    void SetPrivacyAgreed(bool agreed);

    #endregion
}
