/*
 * The hand role given to a glove; Unknown is the zero default.
 */
namespace Spine.Common.Enums;

public enum GloveDeviceRole
{
    Unknown,
    LeftHand,
    RightHand,
}
