/*
 * Holds a success flag and an optional message reported by a response body.
 */
namespace Spine.MVVM.Service.Communication.Http;

public class BaseResponse
{
    public bool success { get; set; }

    public string? message { get; set; }
}
