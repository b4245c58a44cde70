/*
 * Communication states for a glove device; UnKnown is the zero default.
 */
namespace Spine.Common.Enums;

public enum GloveDeviceCommStatus
{
    UnKnown,
    Connecting,
    Connected,
    Rebooting,
    Disconnected,
    Error,
}
