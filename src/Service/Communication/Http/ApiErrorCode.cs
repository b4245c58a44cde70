/*
 * Holds the API error codes as string constants, grouped by area from auth through leases and
 * permissions to generic errors. Each value is lowercase snake_case text, and most names are the
 * PascalCase form of their value. Because the members are const, each value is copied into the
 * calling code when it is compiled, so a changed value only takes effect where the calling code is
 * rebuilt. Comparisons against these codes are exact, case-sensitive string matches unless a
 * caller chooses otherwise.
 */
namespace Spine.Service.Communication.Http;

public static class ApiErrorCode
{
    // ---- Auth ----
    public const string InvalidCredentials = "invalid_credentials";
    /// <summary>
    /// Token and session problems have their own codes, so a caller can tell an invalid token from
    /// a missing or reused refresh token, or from an expired session.
    /// </summary>
    public const string InvalidToken = "invalid_token";
    public const string RefreshTokenMissing = "refresh_token_missing";
    public const string TokenReuseDetected = "token_reuse_detected";
    public const string SessionExpired = "session_expired";
    public const string TurnstileVerificationFailed = "turnstile_verification_failed";
    public const string EmailNotVerified = "email_not_verified";
    public const string AccountSuspended = "account_suspended";
    public const string AccountWithdrawn = "account_withdrawn";
    public const string AccountPendingApproval = "account_pending_approval";
    /// <summary>
    /// Distinct from SessionExpired, so expiry of the offline grace period can be handled apart
    /// from an online session ending.
    /// </summary>
    public const string OfflineGraceExpired = "offline_grace_expired";

    // ---- Verification ----
    public const string EmailCodeInvalid = "email_code_invalid";
    /// <summary>
    /// Separate expired and invalid codes let a stale email code be told apart from a wrong one.
    /// </summary>
    public const string EmailCodeExpired = "email_code_expired";
    public const string EmailNotPreVerified = "email_not_pre_verified";
    public const string EmailSendFailed = "email_send_failed";

    // ---- Password ----
    public const string ResetTokenInvalid = "reset_token_invalid";
    public const string PasswordMismatch = "password_mismatch";

    // ---- SSO ----
    public const string SsoTicketInvalid = "sso_ticket_invalid";
    /// <summary>
    /// SSO tickets have separate invalid and expired codes, like the email codes above.
    /// </summary>
    public const string SsoTicketExpired = "sso_ticket_expired";

    // ---- User ----
    public const string UserNotFound = "user_not_found";
    /// <summary>
    /// The user group mixes conflict codes, such as EmailAlreadyExists and UserAlreadyInOrg, with a
    /// failed code for each user operation.
    /// </summary>
    public const string EmailAlreadyExists = "email_already_exists";
    public const string UserAlreadyInOrg = "user_already_in_org";
    public const string UserProfileUpdateFailed = "user_profile_update_failed";
    public const string UserWithdrawalFailed = "user_withdrawal_failed";
    public const string UserStatusUpdateFailed = "user_status_update_failed";
    public const string UserApprovalFailed = "user_approval_failed";
    public const string UserRoleUpdateFailed = "user_role_update_failed";
    public const string UserDeletionFailed = "user_deletion_failed";
    public const string UserRestorationFailed = "user_restoration_failed";

    // ---- Organization ----
    public const string OrgNotFound = "org_not_found";
    public const string OrgCodeAlreadyExists = "org_code_already_exists";
    public const string OrgCodeInvalid = "org_code_invalid";
    public const string OrgCreationFailed = "org_creation_failed";
    public const string OrgStatusUpdateFailed = "org_status_update_failed";

    // ---- License ----
    public const string LicenseNotFound = "license_not_found";
    public const string LicenseAlreadyExists = "license_already_exists";
    public const string LicenseCreationFailed = "license_creation_failed";
    public const string LicenseStatusUpdateFailed = "license_status_update_failed";
    /// <summary>
    /// LicenseExpired, LicenseSuspended and LicenseNoChanges are separate codes from the failures
    /// to find, create or update a license.
    /// </summary>
    public const string LicenseExpired = "license_expired";
    public const string LicenseSuspended = "license_suspended";
    public const string LicenseNoChanges = "license_no_changes";

    // ---- Seat ----
    public const string SeatNotFound = "seat_not_found";
    /// <summary>
    /// The seat codes cover limits, timing and assignment state, and SeatReductionBelowOccupied
    /// marks a seat count set below those in use.
    /// </summary>
    public const string SeatLimitExceeded = "seat_limit_exceeded";
    public const string AlreadyAssigned = "already_assigned";
    public const string CannotChangeSeatYet = "cannot_change_seat_yet";
    public const string SeatAlreadyUnassigned = "seat_already_unassigned";
    public const string SeatAssignmentFailed = "seat_assignment_failed";
    public const string SeatUnassignmentFailed = "seat_unassignment_failed";
    public const string SeatReductionBelowOccupied = "seat_reduction_below_occupied";
    public const string NoActiveSeat = "no_active_seat";

    // ---- Lease ----
    public const string LeaseNotFound = "lease_not_found";
    public const string LeaseIssuanceFailed = "lease_issuance_failed";
    public const string LeaseRevocationFailed = "lease_revocation_failed";

    // ---- Permission ----
    public const string PermissionNotFound = "permission_not_found";
    public const string PermissionAlreadyExists = "permission_already_exists";
    public const string PermissionCreationFailed = "permission_creation_failed";
    /// <summary>
    /// PermissionInUse is a separate code from the not-found and creation codes for permissions.
    /// </summary>
    public const string PermissionInUse = "permission_in_use";

    // ---- Generic ----
    public const string Unauthorized = "unauthorized";
    /// <summary>
    /// The generic codes have no area prefix, unlike the grouped codes above, and can apply across
    /// all the areas.
    /// </summary>
    public const string Forbidden = "forbidden";
    public const string NotFound = "not_found";
    public const string ValidationError = "validation_error";
    public const string InternalServerError = "internal_server_error";
    public const string NetworkError = "network_error";
}
