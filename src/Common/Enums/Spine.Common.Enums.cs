namespace Spine.Common.Enums
{
    /// <summary>
    /// Classifies connected hardware as a receiver or a glove.
    /// </summary>
    public enum DeviceKind
    {
        /// <summary>
        /// Unknown is -1 so the default 0 of a fresh value means AtlasReceiver, not Unknown.
        /// </summary>
        Unknown      = -1,
        AtlasReceiver =  0,
        AtlasGlove    =  1,
        AxisReceiver  =  2,
        AxisGlove     =  3,
    }

    public static class DeviceKindExtensions
    {
        /// <summary>
        /// Unknown is neither receiver nor glove.
        /// </summary>
        public static bool IsReceiver(this DeviceKind kind) =>
            kind == DeviceKind.AtlasReceiver || kind == DeviceKind.AxisReceiver;

        public static bool IsGlove(this DeviceKind kind) =>
            kind == DeviceKind.AtlasGlove || kind == DeviceKind.AxisGlove;
    }

    /// <summary>
    /// User-facing hand side.
    ///
    /// Left = 0, Right = 1.
    /// </summary>
    public enum HandSide
    {
        Left  = 0,
        Right = 1,
    }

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

    /// <summary>
    /// Declaration order sets finger order in VibrationProfile output; reordering changes its
    /// strings.
    /// </summary>
    public enum Finger { Thumb, Index, Middle, Ring, Pinky }

}
