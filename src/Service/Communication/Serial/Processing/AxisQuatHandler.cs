/*
 * Decodes axis glove quaternion frames from a serial port, tracks per-port sensor health and sends
 * the combined hand pose over OSC. ProcessFrame resolves the hand side from the port's role and
 * sends FF44 (six channels) or FF45 (five channels) payloads down one path: decode half-float
 * blocks into a channel map, merge healthy channels into a per-port cache, update NaN and
 * degenerate-channel state and drive the device FSM, then try to emit. Emission needs both caches
 * of a port to hold every channel, after which each accepted frame of either kind re-sends the
 * latest pair. NaN streaks here and degenerate streaks in QuatChannelHealth share keys formed from
 * the port name plus "|FF44" or "|FF45".
 */
using Spine.Common.Enums;
using Spine.Common;
using Spine.Service.Communication.Osc;
using Spine.Service.Communication.Serial.Parsing;
using Spine.Service.Device;
using Spine.Service.Diagnostics;
using Spine.Service.HandSDK;
using Spine.Service.HandVisualization;
using Spine.Store;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Spine.Service.Communication.Serial.Processing;

/// <summary>
/// axis 시리얼 포트의 FF44(6ch) + FF45(5ch) 수신 처리 핸들러
/// </summary>
public sealed class AxisQuatHandler
{
    /// <summary>
    /// Each channel is four 16-bit halves, 8 bytes, so FF44 carries 6 × 8 = 48 bytes and FF45
    /// carries 5 × 8 = 40 bytes.
    /// </summary>
    private const int FF44PayloadLen = 48;
    private const int FF45PayloadLen = 40;
    /// <summary>
    /// 44 = (6 + 5) channels × 4 components, the flat array handed to ProcessAxis.
    /// </summary>
    private const int AxisRawCount = 44;
    private const int FF44Channels = 6;
    private const int FF45Channels = 5;
    /// <summary>
    /// These suffixes must equal "|" + frameLabel as built in HandleDecoded and AxisHealthContext,
    /// because the same key string addresses both _nanStreaks and QuatChannelHealth state.
    /// </summary>
    private const string FF44Key = "|FF44";
    private const string FF45Key = "|FF45";
    private const string ThrottleKeyAxisLeft = "axis:L";
    private const string ThrottleKeyAxisRight = "axis:R";

    // payload 순서 -> 채널 번호 매핑
    private static readonly int[] FF44OrderLeft  = { 4, 3, 2, 1, 0, 5 };
    /// <summary>
    /// Index is the payload block position and value is the channel number: with FF44OrderLeft,
    /// block 0 (bytes 0–7) becomes channel 4 and block 5 stays channel 5, while right-hand frames
    /// keep payload order.
    /// </summary>
    private static readonly int[] FF44OrderRight = { 0, 1, 2, 3, 4, 5 };
    private static readonly int[] FF45OrderLeft  = { 4, 3, 2, 1, 0 };
    private static readonly int[] FF45OrderRight = { 0, 1, 2, 3, 4 };

    private readonly GloveDeviceStore _gloveDeviceStore;
    private readonly IDeviceHealthMonitor _deviceHealthMonitor;
    private readonly ILogManager _logManager;
    private readonly IOscMessageSender _oscMessageSender;
    private readonly IHandSdkService _handSdkService;
    private readonly QuatChannelHealth _quatChannelHealth;

    /// <summary>
    /// Per port, the last non-degenerate quaternion of each channel; entries survive degenerate
    /// frames so TryEmitPair can reuse the held values.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<int, float[]>> _lastFF44 = new();
    private readonly ConcurrentDictionary<string, Dictionary<int, float[]>> _lastFF45 = new();
    /// <summary>
    /// Keyed by port plus frame suffix; an entry lives while NaN frames continue and is removed by
    /// the next frame that has neither NaN nor degenerate channels.
    /// </summary>
    private readonly ConcurrentDictionary<string, NaNStreak> _nanStreaks = new();
    // NaN 이 이 시간 이상 연속되면 센서 오류(Error)로 확정
    private static readonly TimeSpan NaNFaultConfirmDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// StartUtc marks the first NaN frame of a streak; FaultConfirmed is set once the streak has
    /// outlasted NaNFaultConfirmDelay and the FSM accepted SensorFault.
    /// </summary>
    private sealed class NaNStreak
    {
        public DateTime StartUtc;
        public bool FaultConfirmed;
    }

    public AxisQuatHandler(
        GloveDeviceStore gloveDeviceStore,
        IDeviceHealthMonitor deviceHealthMonitor,
        ILogManager logManager,
        IOscMessageSender oscMessageSender,
        IHandSdkService handSdkService,
        QuatChannelHealth quatChannelHealth)
    {
        _gloveDeviceStore = gloveDeviceStore;
        _deviceHealthMonitor = deviceHealthMonitor;
        _logManager = logManager;
        _oscMessageSender = oscMessageSender;
        _handSdkService = handSdkService;
        _quatChannelHealth = quatChannelHealth;
    }

    public void ProcessFrame(ParsedMessage message)
    {
        // Frames without data are dropped before any state is touched.
        if (message.Data is not { } payload) return;

        var role = _gloveDeviceStore.GetDeviceRoleByPortName(message.PortName);
        // Any role other than LeftHand is treated as the right hand.
        var side = role == GloveDeviceRole.LeftHand ? HandSide.Left : HandSide.Right;

        // Frame kinds other than the two axis quaternion frames are ignored.
        switch (message.FrameKind)
        {
            case FrameKind.AxisFF44: ProcessFF44(message.PortName, payload, side); break;
            case FrameKind.AxisFF45: ProcessFF45(message.PortName, payload, side); break;
        }
    }

    public void ClearStateForPort(string portName)
    {
        // Dropping the cached frames keeps TryEmitPair silent until fresh FF44 and FF45 frames
        // have both arrived again.
        _lastFF44.TryRemove(portName, out _);
        _lastFF45.TryRemove(portName, out _);
        _nanStreaks.TryRemove(portName + FF44Key, out _);
        _nanStreaks.TryRemove(portName + FF45Key, out _);
        _quatChannelHealth.ClearState(portName + FF44Key);
        _quatChannelHealth.ClearState(portName + FF45Key);
    }

    /// <summary>
    /// 포트의 장기 이상 카운트/확정 플래그만 초기화한다.
    /// 마지막 정상 프레임(_lastFF44/_lastFF45)은 유지한다.
    /// </summary>
    public void ClearFaultStreaks(string portName)
    {
        _nanStreaks.TryRemove(portName + FF44Key, out _);
        _nanStreaks.TryRemove(portName + FF45Key, out _);
        _quatChannelHealth.ClearState(portName + FF44Key);
        _quatChannelHealth.ClearState(portName + FF45Key);
    }

    /// <summary>
    /// 포트에 NaN 스트릭 또는 degenerate 채널 스트릭이 남아있는지 확인
    /// </summary>
    private bool HasActiveAnomaly(string portName) =>
        _nanStreaks.ContainsKey(portName + FF44Key) || _nanStreaks.ContainsKey(portName + FF45Key) ||
        _quatChannelHealth.HasActiveStreak(portName + FF44Key) || _quatChannelHealth.HasActiveStreak(portName + FF45Key);

    /// <summary>내부 상태만 초기화</summary>
    public void ClearAllState()
    {
        // Empties the frame caches and NaN streaks of every port, so no port can emit until both
        // frame kinds are received again.
        _lastFF44.Clear();
        _lastFF45.Clear();
        _nanStreaks.Clear();
    }

    // ---- FF44/FF45 처리 ------------------------------------------------------

    private void ProcessFF44(string portName, List<byte> payload, HandSide side)
    {
        // A wrong length is logged and discarded without updating cache or health state, since
        // decoding reads fixed 8-byte blocks.
        if (payload.Count != FF44PayloadLen)
        {
            _logManager.AddLog($"[Axis] FF44 payload length mismatch ({payload.Count} != {FF44PayloadLen}): {portName}", LogSource.SerialPort, LogLevel.Error);
            return;
        }

        var order = side == HandSide.Left ? FF44OrderLeft : FF44OrderRight;
        var quats = DecodeChannels(payload, order);
        // Merging first tells the degenerate handling whether earlier values exist, and
        // TryEmitPair runs last so it sees the refreshed cache and any fault just confirmed.
        var (degenerateMask, held) = MergeHealthyChannels(_lastFF44, portName, quats);
        HandleDecoded(portName, quats, "FF44", side, order, degenerateMask, held);
        TryEmitPair(portName, side);
    }

    private void ProcessFF45(string portName, List<byte> payload, HandSide side)
    {
        if (payload.Count != FF45PayloadLen)
        {
            _logManager.AddLog($"[Axis] FF45 payload length mismatch ({payload.Count} != {FF45PayloadLen}): {portName}", LogSource.SerialPort, LogLevel.Error);
            return;
        }

        var order = side == HandSide.Left ? FF45OrderLeft : FF45OrderRight;
        var quats = DecodeChannels(payload, order);
        var (degenerateMask, held) = MergeHealthyChannels(_lastFF45, portName, quats);
        HandleDecoded(portName, quats, "FF45", side, order, degenerateMask, held);
        // FF45 also triggers an emit, so the pair goes out at the combined rate of both frame
        // kinds.
        TryEmitPair(portName, side);
    }

    // ---- 채널별 degenerate 적용 ----------------------------------------------

    // 건전 채널은 캐시에 갱신하고, degenerate 채널은 캐시의 직전 정상값을 그대로 둔다.
    // held 는 모든 degenerate 채널에 직전 정상값이 있을 때만 true 이다.
    private static (int DegenerateMask, bool Held) MergeHealthyChannels(
        ConcurrentDictionary<string, Dictionary<int, float[]>> cache, string portName, Dictionary<int, float[]> quats)
    {
        // The first frame of a port starts with an empty cache, so any degenerate channel in it
        // leaves held false.
        var prev = cache.GetOrAdd(portName, _ => new Dictionary<int, float[]>(quats.Count));
        int mask = 0;
        bool held = true; // degenerate 채널이 없으면 true

        foreach (var kv in quats)
        {
            if (QuatUtils.IsDegenerate(kv.Value, 0))
            {
                // Each degenerate channel sets its own bit: channels 1 and 3 give mask 0b1010 =
                // 10.
                mask |= 1 << kv.Key;
                if (!prev.ContainsKey(kv.Key)) held = false;
            }
            else
            {
                // Stores the decoded array, replacing the previous one; a channel that
                // IsDegenerate does not flag is cached even if it holds NaN, and TryEmitPair's NaN
                // check then blocks emission.
                prev[kv.Key] = kv.Value;
            }
        }

        return (mask, held);
    }

    // ---- 묶음 디코딩 ---------------------------------------------------------

    private static Dictionary<int, float[]> DecodeChannels(List<byte> payload, int[] order)
    {
        // payload 에서 order 순서대로 해석하여 ch 번호 → 쿼터니언 (wxyz float) 사전으로 변환
        var quats = new Dictionary<int, float[]>(order.Length);
        // Blocks are read back to back; the callers' length check guarantees order.Length × 8
        // bytes exist.
        int byteOffset = 0;
        foreach (int ch in order)
        {
            var q = DecodeQuatBlock(payload, byteOffset);
            quats[ch] = q;
            byteOffset += 8;
        }
        return quats;
    }

    private static float[] DecodeQuatBlock(List<byte> payload, int byteOffset)
    {
        var result = new float[4];
        for (int i = 0; i < 4; i++)
        {
            int offset = byteOffset + i * 2;
            // Little-endian: bytes 0x34 then 0x12 give h = 0x1234; components come out in payload
            // order.
            ushort h = (ushort)(payload[offset] | (payload[offset + 1] << 8));
            result[i] = QuatUtils.HalfToFloat(h);
        }
        return result;
    }

    // ---- 상태/NaN 처리 ------------------------------------------------------

    // quats: 채널별 디코딩 결과
    // frameLabel: "FF44" or "FF45" (NaN 스트릭 키/로그 구분)
    private void HandleDecoded(string portName, Dictionary<int, float[]> quats, string frameLabel, HandSide side, int[] order, int degenerateMask, bool held)
    {
        var device = _gloveDeviceStore.GetDeviceByPortName(portName);
        // Ports with no registered device get no health or FSM update, though their frames were
        // already merged into the cache.
        if (device is null) return;

        // One NaN component in any channel puts the whole frame on the NaN path.
        bool hasNaN = quats.Values.Any(q => q.Any(float.IsNaN));
        var streakKey = portName + "|" + frameLabel;

        // NaN 이 없고 degenerate 채널이 있으면 HandleDegenerate 로 처리한다.
        if (!hasNaN)
        {
            // A NaN-free frame with degenerate channels neither clears the NaN streak nor resets
            // the monitor.
            if (degenerateMask != 0)
            {
                HandleDegenerate(portName, quats, frameLabel, side, order, degenerateMask, held, device);
                return;
            }
            _nanStreaks.TryRemove(streakKey, out _);
            // Only a fully clean frame clears the NaN streak and reports all order.Length channels
            // healthy.
            _quatChannelHealth.ReportHealthy(AxisHealthContext(portName, frameLabel, side, order, quats), order.Length);
            // the per-quat FSM fires the corrective transition the moment the
            // stream is back to good data.
            if (device.Fsm.CanFire(GloveDeviceFsm.Trigger.GoodQuat))
            {
                device.Fsm.Fire(GloveDeviceFsm.Trigger.GoodQuat);
            }
            // 장기 이상이 남아있지 않을 때만 헬스 모니터를 초기화한다.
            if (!HasActiveAnomaly(portName))
            {
                // The check also covers the other frame kind's keys, so a clean FF44 does not
                // reset the monitor while FF45 still has a streak.
                _deviceHealthMonitor.Reset(portName);
            }
            return;
        }

        // NaN 이 있으면 3초 유예(NaNFaultConfirmDelay) 동안은 Stopped 로 표시하고,
        // 유예를 넘기면 센서 오류(Error)로 확정한다.
        var streak = _nanStreaks.GetOrAdd(streakKey, _ => new NaNStreak { StartUtc = DateTime.UtcNow });

        // 이미 센서 오류 확정된 스트릭은 상태를 건드리지 않음 — 정상 프레임 복귀 또는
        // ClearFaultStreaks 시 초기화된다.
        if (streak.FaultConfirmed) return;

        if (DateTime.UtcNow - streak.StartUtc < NaNFaultConfirmDelay)
        {
            // GloveDeviceFsm.Trigger.NaN — Operational → Stopped
            if (device.Fsm.CanFire(GloveDeviceFsm.Trigger.NaN))
            {
                device.Fsm.Fire(GloveDeviceFsm.Trigger.NaN);
            }
            // Every NaN frame inside the grace period reports an error and logs a warning, not
            // only the first.
            _deviceHealthMonitor.ReportError(portName);
            _logManager.AddLog($"[Axis] {frameLabel} NaN data detected: {portName}", LogSource.SerialPort, LogLevel.Warning);
            return;
        }

        // If the FSM cannot take SensorFault now, FaultConfirmed stays false and the next NaN
        // frame tries again.
        if (!device.Fsm.CanFire(GloveDeviceFsm.Trigger.SensorFault))
            return;

        streak.FaultConfirmed = true;
        var sideText = side == HandSide.Left ? "Left" : "Right";
        // Channels with NaN are listed in ascending order, so NaN in channels 3 and 0 logs the
        // finger name of 0 before that of 3.
        var nanChannels = quats.Where(kv => kv.Value.Any(float.IsNaN))
                               .Select(kv => kv.Key)
                               .OrderBy(ch => ch)
                               .ToList();
        var nanList = string.Join(", ", nanChannels.Select(FingerName));
        _logManager.AddLog($"[Axis][{sideText}] Sensor fault confirmed — {frameLabel} {nanList} persistent NaN(3s+). Stopping restarts, hardware inspection required: {portName}", LogSource.SerialPort, LogLevel.Critical);
        // GloveDeviceFsm.Trigger.SensorFault — Operational/Stopped/Sensing → Error
        device.Fsm.Fire(GloveDeviceFsm.Trigger.SensorFault);
    }

    // degenerate 채널 처리: QuatChannelHealth 의 판정에 따라 Error 확정 또는 Stopped 표시.
    private void HandleDegenerate(string portName, Dictionary<int, float[]> quats, string frameLabel, HandSide side, int[] order, int mask, bool held, Spine.MVVM.Model.Glove.GloveDevice device)
    {
        var ctx = AxisHealthContext(portName, frameLabel, side, order, quats);
        // ReportDegraded judges the mask and held flag; its answer chooses between confirming an
        // error and marking the device stopped.
        switch (_quatChannelHealth.ReportDegraded(ctx, mask, held))
        {
            case QuatChannelHealth.DegradedAction.ConfirmFault:
                // GloveDeviceFsm.Trigger.SensorFault — Operational/Stopped/Sensing → Error
                if (!device.Fsm.CanFire(GloveDeviceFsm.Trigger.SensorFault))
                    return;
                _quatChannelHealth.ConfirmFault(ctx, mask);
                device.Fsm.Fire(GloveDeviceFsm.Trigger.SensorFault);
                break;

            case QuatChannelHealth.DegradedAction.Recover:
                // GloveDeviceFsm.Trigger.NaN — Operational → Stopped
                if (device.Fsm.CanFire(GloveDeviceFsm.Trigger.NaN))
                {
                    device.Fsm.Fire(GloveDeviceFsm.Trigger.NaN);
                }
                // The error is reported even when NaN could not fire because the FSM had already
                // left Operational.
                _deviceHealthMonitor.ReportError(portName);
                break;

            // WarmingUp/Faulted: 아무 처리 없음.
        }
    }

    /// <summary>
    /// StateKey equals portName + FF44Key or FF45Key, the same keys used in ClearStateForPort and
    /// TryEmitPair.
    /// </summary>
    private static QuatChannelHealth.Context AxisHealthContext(
        string portName, string frameLabel, HandSide side, int[] order, Dictionary<int, float[]> quats)
    {
        // ChannelLabel shows the payload block position, so left FF44 channel 0 reads payload #4;
        // ChannelQuat yields null for a channel absent from the frame.
        return new QuatChannelHealth.Context(
            StateKey: portName + "|" + frameLabel,
            PortName: portName,
            Tag: "Axis " + frameLabel,
            SideLabel: side == HandSide.Left ? "Left" : "Right",
            ChannelLabel: ch => $"{FingerName(ch)}(payload #{Array.IndexOf(order, ch)})",
            ChannelQuat: ch => quats.TryGetValue(ch, out var q) ? q : null);
    }

    private static string FingerName(int channel) => QuatChannelHealth.FingerName(channel);

    // ---- OSC 전송 (FF44/FF45 가 모두 모이면 1세트 전송) -----------------------

    private void TryEmitPair(string portName, HandSide side)
    {
        // Both frame kinds must be cached for the port; until then nothing is sent.
        if (!_lastFF44.TryGetValue(portName, out var ff44)) return;
        if (!_lastFF45.TryGetValue(portName, out var ff45)) return;
        // 센서 오류가 확정된 포트는 OSC 전송을 중단한다.
        if (_quatChannelHealth.IsFaultConfirmed(portName + FF44Key) || _quatChannelHealth.IsFaultConfirmed(portName + FF45Key))
            return;

        var assembled = new float[AxisRawCount];

        // FF44: ch0..ch5 → 인덱스 0..23 (6×4)
        for (int ch = 0; ch < FF44Channels; ch++)
        {
            // A missing channel aborts the send, as when a port's first frame had a degenerate
            // channel that was never cached.
            if (!ff44.TryGetValue(ch, out var q)) return;
            CopyQuat(q, assembled, ch * 4);
        }
        // FF45: ch0..ch4 → 인덱스 24..43 (5×4)
        for (int ch = 0; ch < FF45Channels; ch++)
        {
            if (!ff45.TryGetValue(ch, out var q)) return;
            // FF45 channel 2 lands at (6 + 2) × 4 = 32..35.
            CopyQuat(q, assembled, (FF44Channels + ch) * 4);
        }

        // A NaN anywhere in the 44 assembled values cancels the whole send.
        if (assembled.Any(float.IsNaN)) return;

        var quaternions = _handSdkService.ProcessAxis(assembled, side);
        // 왼손 좌표계, xyzw 성분 순서로 변환한다.
        quaternions = HandCoordinateConvention.ConvertFlat(quaternions, HandCoordinateSystem.LeftHanded, QuatComponentOrder.Xyzw);

        // OSC device id is 1 for the left hand and 2 for the right.
        ushort deviceId = side == HandSide.Left ? (ushort)1 : (ushort)2;
        _oscMessageSender?.SendMessage(deviceId, quaternions.Cast<object>().ToArray());

        // The wrist route gets the raw assembled values, not the converted quaternions.
        OscJointRoute.SendWrist(_oscMessageSender, side, assembled);
        OscJointRoute.SendJointAngles(_oscMessageSender, _handSdkService, side);

        LogQuaternions(quaternions, side);
    }

    private void LogQuaternions(float[] quaternions, HandSide side)
    {
        // Formatting is skipped unless Osc trace logging is enabled and the per-side throttle lets
        // this frame through.
        if (!_logManager.IsEnabled(LogSource.Osc, LogLevel.Trace)) return;

        var throttleKey = side == HandSide.Left ? ThrottleKeyAxisLeft : ThrottleKeyAxisRight;
        if (!FrameLogThrottle.ShouldLog(throttleKey)) return;

        var sideText = side == HandSide.Left ? "Left" : "Right";
        var sb = new StringBuilder("[Axis][" + sideText + "]");
        // Integer division drops any trailing partial quaternion.
        int jointCount = quaternions.Length / 4;
        for (int i = 0; i < jointCount; i++)
        {
            sb.Append($" J{i}({quaternions[i * 4]:F2},{quaternions[i * 4 + 1]:F2},{quaternions[i * 4 + 2]:F2},{quaternions[i * 4 + 3]:F2})");
        }
        _logManager.AddLog(sb.ToString(), LogSource.Osc, LogLevel.Trace);
    }

    // ---- 유틸 ----------------------------------------------------------------

    private static void CopyQuat(float[] src, float[] dst, int dstOffset)
    {
        // src must hold at least four values and dst must have room up to dstOffset + 3; here
        // sources come from DecodeQuatBlock and offsets stop at 40 of 44.
        dst[dstOffset]     = src[0];
        dst[dstOffset + 1] = src[1];
        dst[dstOffset + 2] = src[2];
        dst[dstOffset + 3] = src[3];
    }
}
