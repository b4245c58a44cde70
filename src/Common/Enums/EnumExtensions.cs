/*
 * Extension helpers that sort device kinds into receiver and glove groups and turn a hand side
 * into protocol and display strings, plus the Finger enum whose declaration order sets finger
 * order in vibration profiles.
 */
namespace Spine.Common.Enums
{
    public static class DeviceKindExtensions
    {
        public static bool IsReceiver(this DeviceKind kind) =>
            kind == DeviceKind.AtlasReceiver || kind == DeviceKind.AxisReceiver;

        public static bool IsGlove(this DeviceKind kind) =>
            kind == DeviceKind.AtlasGlove || kind == DeviceKind.AxisGlove;
    }

    /// <summary>
    /// Any value other than Left counts as right, so an undefined HandSide value yields "R" and the
    /// right-hand label.
    /// </summary>
    public static class HandSideExtensions
    {
        /// <summary>"L" or "R".</summary>
        public static string ToProtocolCode(this HandSide side) =>
            side == HandSide.Left ? "L" : "R";

        /// <summary>"왼손" or "오른손" — user-facing label.</summary>
        public static string ToKoreanLabel(this HandSide side) =>
            side == HandSide.Left ? "왼손" : "오른손";

        public static bool IsLeft(this HandSide side) => side == HandSide.Left;
        public static bool IsRight(this HandSide side) => side == HandSide.Right;
    }

    public enum Finger { Thumb, Index, Middle, Ring, Pinky }

}
