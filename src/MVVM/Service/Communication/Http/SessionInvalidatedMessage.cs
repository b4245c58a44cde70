/*
 * Immutable message carrying a single error code string, fixed when constructed.
 */
namespace Spine.MVVM.Service.Communication.Http;

public class SessionInvalidatedMessage
{
    public string ErrorCode { get; }

    public SessionInvalidatedMessage(string errorCode)
    {
        ErrorCode = errorCode;
    }
}
