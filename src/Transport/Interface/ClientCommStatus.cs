namespace Spine.Transport.Interface;

/// <summary>
/// Communication state of the client side of a device link; Idle is the reset value.
/// </summary>
public enum ClientCommStatus
{
    Idle,
}
