namespace Spine.Service.Communication.Http
{
    /// <summary>
    /// 세션이 무효화됐음을 알리는 메시지.
    /// </summary>
    public class SessionInvalidatedMessage
    {
        /// <summary>
        /// Code reported by the server that made the session invalid.
        /// </summary>
        public string ErrorCode { get; }
        public SessionInvalidatedMessage(string errorCode) { ErrorCode = errorCode; }
    }
}
