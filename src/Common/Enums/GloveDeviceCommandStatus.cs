/*
 * States a glove device command can be in; UnKnown is the zero default.
 */
namespace Spine.Common.Enums;

public enum GloveDeviceCommandStatus
{
    UnKnown,
    Idle,
    Processing,
    Processed,
    Error,
}
