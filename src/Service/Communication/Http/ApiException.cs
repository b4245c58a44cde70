/*
 * Turns a failed API call into an exception carrying the error code, HTTP status and server text.
 * The constructor picks one display message from a fixed table of Korean and English texts keyed
 * by error code.
 */
namespace Spine.Service.Communication.Http;

/// <summary>
/// A failed API call. UserMessage comes from the client's own ko/en table for the error code;
/// without an entry it falls back to the server message, then to the code itself.
/// </summary>
public class ApiException : Exception
{
    /// <summary>
    /// Each entry pairs the Korean text with the English one; codes not listed here fall through to
    /// the server message.
    /// </summary>
    private static readonly Dictionary<string, (string Ko, string En)> Messages = new()
    {
        [ApiErrorCode.InvalidCredentials] = ("이메일 또는 비밀번호가 올바르지 않습니다.", "Invalid email or password."),
        [ApiErrorCode.InvalidToken] = ("인증 정보가 유효하지 않습니다. 다시 로그인해 주세요.", "Your session is no longer valid. Please sign in again."),
        [ApiErrorCode.RefreshTokenMissing] = ("인증 정보가 없습니다. 다시 로그인해 주세요.", "Sign-in information is missing. Please sign in again."),
        [ApiErrorCode.TokenReuseDetected] = ("다른 곳에서 세션이 사용되어 로그아웃되었습니다.", "Your session was used elsewhere and has been signed out."),
        [ApiErrorCode.SessionExpired] = ("세션이 만료되었습니다. 다시 로그인해 주세요.", "Your session has expired. Please sign in again."),
        [ApiErrorCode.EmailNotVerified] = ("이메일 인증이 완료되지 않았습니다.", "Your email address has not been verified."),
        [ApiErrorCode.AccountSuspended] = ("정지된 계정입니다.", "This account is suspended."),
        [ApiErrorCode.AccountWithdrawn] = ("탈퇴한 계정입니다.", "This account has been withdrawn."),
        [ApiErrorCode.AccountPendingApproval] = ("계정 승인 대기 중입니다.", "This account is waiting for approval."),
        [ApiErrorCode.OfflineGraceExpired] = ("오프라인 사용 기간이 만료되었습니다.", "The offline period has expired."),
        [ApiErrorCode.Unauthorized] = ("인증이 필요합니다.", "Authentication is required."),
        [ApiErrorCode.Forbidden] = ("권한이 없습니다.", "You do not have permission."),
        [ApiErrorCode.NotFound] = ("요청한 정보를 찾을 수 없습니다.", "The requested item was not found."),
        [ApiErrorCode.ValidationError] = ("입력값이 올바르지 않습니다.", "The input is not valid."),
        [ApiErrorCode.InternalServerError] = ("서버 오류가 발생했습니다. 잠시 후 다시 시도해 주세요.", "A server error occurred. Please try again later."),
        [ApiErrorCode.NetworkError] = ("서버에 연결할 수 없습니다. 네트워크를 확인해 주세요.", "Cannot reach the server. Please check your network."),
    };

    public string ErrorCode { get; }
    public int HttpStatusCode { get; }
    public string? ServerMessage { get; }
    public string UserMessage { get; }

    /// <summary>
    /// The base message is the raw code, so Message shows the code while UserMessage holds the
    /// display text.
    /// </summary>
    public ApiException(string errorCode, int httpStatusCode, string languageCode, string? serverMessage = null)
        : base(errorCode)
    {
        ErrorCode = errorCode;
        HttpStatusCode = httpStatusCode;
        ServerMessage = serverMessage;
        // Any language code other than en gets the Korean text. For a code not in the table, a
        // blank server message gives way to the code: ApiException("X", 500, "en", " ") has
        // UserMessage "X".
        UserMessage = Messages.TryGetValue(errorCode, out var text)
            ? (languageCode == "en" ? text.En : text.Ko)
            : !string.IsNullOrWhiteSpace(serverMessage) ? serverMessage : errorCode;
    }
}
