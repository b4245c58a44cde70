/*
 * Generic reply with a success flag and an optional message, returned by LogoutAsync.
 */
namespace Spine.Service.Communication.Http;

public class BaseResponse
{
    public bool success { get; set; }

    public string? message { get; set; }
}
