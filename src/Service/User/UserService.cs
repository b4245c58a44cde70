using System.Linq;
using Spine.Common.Enums;
using Spine.MVVM.Model.Offline;
using Spine.Service.Communication.Http;
using Spine.Service.Diagnostics;
using Spine.Service.Localization;

namespace Spine.Service.User
{
    /// <summary>
    /// User information management service
    /// </summary>
    public class UserService : IUserService
    {
        private readonly ILocalizationService _localizationService;
        private readonly Lazy<ILogManager> _logManager;

        #region Properties

        /// <summary>
        /// User name
        /// </summary>
        public string? UserName { get; private set; }

        public string? UserEmail { get; private set; }

        /// <summary>
        /// Organization name
        /// </summary>
        public string? Organization { get; private set; }

        public string? OrganizationCode { get; private set; }

        /// <summary>
        /// Access token
        /// </summary>
        public string? AccessToken { get; private set; }

        /// <summary>
        /// Refresh token
        /// </summary>
        public string? RefreshToken { get; private set; }

        public int? UserId { get; private set; }

        public bool IsOrgAdmin { get; private set; }

        public bool IsEmailVerified { get; private set; }

        public string? Status { get; private set; }

        public AuthSessionMode SessionMode { get; private set; } = AuthSessionMode.None;

        /// <summary>
        /// Exposes the live list. It is replaced or cleared whenever a session or lease is applied,
        /// so callers should not hold on to it.
        /// </summary>
        public IReadOnlyList<string> Permissions => _permissions;

        /// <summary>
        /// Offline authentication lease expiration (UTC)
        /// </summary>
        public DateTime? OfflineLeaseExpiresAtUtc { get; private set; }

        /// <summary>
        /// Offline authentication license expiration (UTC)
        /// </summary>
        public DateTime? OfflineLicenseExpiresAtUtc { get; private set; }

        /// <summary>
        /// Whether user is logged in (JWT session)
        /// </summary>
        public bool IsLoggedIn =>
            SessionMode == AuthSessionMode.OnlineJwt && !string.IsNullOrWhiteSpace(AccessToken) ||
            SessionMode == AuthSessionMode.OfflineLease;

        /// <summary>
        /// Whether user has consented to the privacy policy.
        /// </summary>
        public bool PrivacyAgreed { get; private set; }

        /// <summary>
        /// True once the consent value has been confirmed. Reset on a new online login
        /// and on a restored offline-lease session.
        /// </summary>
        public bool PrivacyAgreedResolved { get; private set; }

        /// <summary>
        /// User information changed event
        /// </summary>
        public event Action? UserChanged;

        private List<string> _permissions = new();

        #endregion

        #region Constructor

        public UserService(
            ILocalizationService localizationService,
            Lazy<ILogManager> logManager)
        {
            _localizationService = localizationService;
            _logManager = logManager;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Set user information from online login (JWT session mode).
        /// </summary>
        /// <param name="response">Login response</param>
        public void SetLoginSession(LoginResponse response)
        {
            // Drops expiry dates and permissions left over from an earlier offline lease. Other
            // identity fields are kept until ApplyProfile overwrites them.
            ClearOfflineLeaseState();
            SessionMode = AuthSessionMode.OnlineJwt;
            AccessToken = response.access_token;
            RefreshToken = response.refresh_token;
            // Consent has to be confirmed again for every new online login.
            PrivacyAgreedResolved = false;
            UserId = response.user_id;
            // A missing admin flag in the response counts as not an admin.
            IsOrgAdmin = response.is_org_admin ?? false;
            Organization = response.org_name;

            _logManager.Value.AddLog(
                $"Online login session started (userId={UserId})",
                LogSource.Server,
                LogLevel.Info);

            UserChanged?.Invoke();
        }

        /// <summary>
        /// Update access/refresh tokens after auto-refresh on 401.
        /// Preserves session mode and user identity.
        /// </summary>
        public void UpdateTokens(string accessToken, string refreshToken, string? tokenType = null)
        {
            // Blank tokens are ignored completely, so a failed refresh cannot wipe a working
            // session.
            if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken))
                return;

            // Forces online mode even if the service was in another mode before.
            SessionMode = AuthSessionMode.OnlineJwt;
            AccessToken = accessToken;
            RefreshToken = refreshToken;

            _logManager.Value.AddLog(
                "Access token auto-refresh completed",
                LogSource.Server,
                LogLevel.Info);

            UserChanged?.Invoke();
        }

        public void ApplyProfile(UserProfileResponse profile)
        {
            UserId = profile.user_id;
            UserEmail = profile.email;

            // Fallback order for the display name is display_name, then email, then the localized
            // default name.
            if (!string.IsNullOrWhiteSpace(profile.display_name))
            {
                UserName = profile.display_name;
            }
            else if (!string.IsNullOrWhiteSpace(profile.email))
            {
                UserName = profile.email;
            }
            else
            {
                UserName = GetString("User_DefaultName");
            }

            Organization = profile.org_name;
            OrganizationCode = profile.org_code;
            IsOrgAdmin = profile.is_org_admin;
            IsEmailVerified = profile.is_email_verified;
            Status = profile.status;

            UserChanged?.Invoke();
        }

        public void ApplyLeasePayload(OfflineLeasePayload payload)
        {
            UserId = payload.UserId;
            UserEmail = payload.Email;
            // Keeps a name that is already set (for example from ApplyProfile) and only fills it
            // in when it is blank.
            if (string.IsNullOrWhiteSpace(UserName))
            {
                UserName = !string.IsNullOrWhiteSpace(payload.Email)
                    ? payload.Email
                    : GetString("User_DefaultName");
            }

            OfflineLeaseExpiresAtUtc = payload.LeaseExpUtc;
            OfflineLicenseExpiresAtUtc = payload.LicenseExpUtc;
            // Blank entries are dropped and the rest are trimmed. Duplicates are removed ignoring
            // case, so " Rec" and "rec" become one entry.
            _permissions = payload.Permissions
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            UserChanged?.Invoke();
        }

        /// <summary>
        /// Restore a persisted offline-lease session: sets identity and lease/permission state.
        /// Privacy consent stays unresolved because it cannot be confirmed offline.
        /// </summary>
        /// <param name="payload">Offline lease payload.</param>
        public void RestoreOfflineLeaseSession(OfflineLeasePayload payload)
        {
            // Wipes everything first, so no identity, token or organization from an earlier online
            // session survives into the offline one.
            ClearAllIdentityState();
            SessionMode = AuthSessionMode.OfflineLease;
            AccessToken = null;
            RefreshToken = null;
            PrivacyAgreedResolved = false;

            _logManager.Value.AddLog(
                $"Offline lease session restored (userId={payload.UserId}) — heartbeat does not run for this " +
                "session, so privacy consent cannot be confirmed and gRPC sensor upload is withheld. Log out and sign in online if upload is needed.",
                LogSource.Server,
                LogLevel.Info);

            UserId = payload.UserId;
            UserEmail = payload.Email;
            UserName = !string.IsNullOrWhiteSpace(payload.Email)
                ? payload.Email
                : GetString("User_OfflineName");
            Organization = null;
            OrganizationCode = null;
            IsOrgAdmin = false;
            // Marked verified and given the fixed status "OFFLINE_LEASE", since neither can be
            // checked offline.
            IsEmailVerified = true;
            Status = "OFFLINE_LEASE";
            OfflineLeaseExpiresAtUtc = payload.LeaseExpUtc;
            OfflineLicenseExpiresAtUtc = payload.LicenseExpUtc;
            _permissions = payload.Permissions
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            UserChanged?.Invoke();
        }

        /// <summary>
        /// Check if user has a specific permission.
        /// </summary>
        /// <param name="permissionCode">Permission code</param>
        /// <returns>Whether user has the permission</returns>
        public bool HasPermission(string permissionCode)
        {
            if (string.IsNullOrWhiteSpace(permissionCode))
                return false;

            // Matching ignores case, the same way the list was de-duplicated. A blank code never
            // matches.
            return _permissions.Any(x => string.Equals(x, permissionCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Clear user information (logout)
        /// </summary>
        public void Logout()
        {
            // Logged before clearing, while the identity still exists.
            _logManager.Value.AddLog("Logged out", LogSource.Server, LogLevel.Info);

            ClearAllIdentityState();
            SessionMode = AuthSessionMode.None;
            PrivacyAgreed = false;
            PrivacyAgreedResolved = false;

            UserChanged?.Invoke();
        }

        /// <summary>
        /// Set privacy consent state and mark it resolved.
        /// Fires UserChanged when the value changes or is first resolved.
        /// </summary>
        public void SetPrivacyAgreed(bool agreed)
        {
            // Always marks consent resolved. The event fires on the first resolution even if the
            // value did not change, so listeners can tell that the state was confirmed.
            bool wasResolved = PrivacyAgreedResolved;
            PrivacyAgreedResolved = true;
            if (PrivacyAgreed == agreed && wasResolved) return;
            PrivacyAgreed = agreed;
            UserChanged?.Invoke();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Clear offline lease state
        /// </summary>
        private void ClearOfflineLeaseState()
        {
            OfflineLeaseExpiresAtUtc = null;
            OfflineLicenseExpiresAtUtc = null;
            // Clears the existing list in place, which callers holding Permissions will also see.
            _permissions.Clear();
        }

        /// <summary>
        /// Clear all user identity and session token state
        /// </summary>
        private void ClearAllIdentityState()
        {
            UserName = null;
            UserEmail = null;
            Organization = null;
            OrganizationCode = null;
            AccessToken = null;
            RefreshToken = null;
            UserId = null;
            IsOrgAdmin = false;
            IsEmailVerified = false;
            Status = null;
            ClearOfflineLeaseState();
        }

        /// <summary>
        /// Get localized string by key
        /// </summary>
        /// <param name="key">Localization key</param>
        /// <returns>Localized string</returns>
        private string GetString(string key)
        {
            return _localizationService.GetString(key);
        }

        /// <summary>
        /// Mask token for logging (show first 6 and last 6 chars)
        /// </summary>
        /// <param name="token">Token to mask</param>
        /// <returns>Masked token</returns>
        private static string MaskToken(string? token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return "(null)";

            if (token.Length <= 12)
                return "***";

            return token.Substring(0, 6) + "..." + token.Substring(token.Length - 6);
        }

        #endregion
    }
}
