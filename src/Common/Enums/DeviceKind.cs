/*
 * Lists the kinds of device; Unknown comes first, so it is the zero default.
 */
namespace Spine.Common.Enums;

public enum DeviceKind
{
    Unknown,
    AtlasGlove,
    AtlasReceiver,
    AxisGlove,
    AxisReceiver,
}
