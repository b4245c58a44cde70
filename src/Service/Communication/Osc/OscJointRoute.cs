using Spine.Common.Enums;
using Spine.Service.HandSDK;

namespace Spine.Service.Communication.Osc;

/// <summary>
/// Routes beside the hand quaternions (message types 1 left, 2 right): the raw wrist quaternion
/// and the solved joint-angle scalars, each on its own message type per side.
/// </summary>
public static class OscJointRoute
{
    public const ushort WristLeft = 3;
    public const ushort WristRight = 4;
    public const ushort JointAnglesLeft = 5;
    public const ushort JointAnglesRight = 6;

    // 손목 = FF44 채널 5 (BACK), wxyz 4개
    private const int WristOffset = 20;

    public static void SendWrist(IOscMessageSender? sender, HandSide side, float[] assembledWxyz44)
    {
        var args = new object[4];
        for (int i = 0; i < 4; i++) args[i] = assembledWxyz44[WristOffset + i];
        sender?.SendMessage(side == HandSide.Left ? WristLeft : WristRight, args);
    }

    /// <summary>
    /// Sends name/value pairs; nothing goes out while the side has not solved yet.
    /// </summary>
    public static void SendJointAngles(IOscMessageSender? sender, IHandSdkService handSdkService, HandSide side)
    {
        var (names, values) = handSdkService.GetJointScalars(side);
        if (values.Length == 0) return;

        var args = new object[values.Length * 2];
        for (int i = 0; i < values.Length; i++)
        {
            args[i * 2] = names[i];
            args[i * 2 + 1] = values[i];
        }
        sender?.SendMessage(side == HandSide.Left ? JointAnglesLeft : JointAnglesRight, args);
    }
}
