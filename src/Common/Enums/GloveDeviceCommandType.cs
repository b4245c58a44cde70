/*
 * Kinds of glove command, split by Client_ and Station_ prefixes; UnKnown is zero.
 */
namespace Spine.Common.Enums;

public enum GloveDeviceCommandType
{
    UnKnown,
    None,
    Client_Vibrate,
    Client_Status,
    Station_Vibrate,
    Station_MuxRestart,
    Station_Restart,
    Error,
}
