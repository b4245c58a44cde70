using System;
using System.Collections.Concurrent;
using System.Text;
using Spine.Common;
using Spine.Common.Enums;
using Spine.Service.Diagnostics;

namespace Spine.Service.Communication.Serial.Processing;

/// <summary>
/// 쿼터니언 프레임의 채널 건강 상태를 추적하고 Degraded → fault 확정을 판정한다
/// (간헐 붕괴 = 튐 / 지속 붕괴 = fault).
/// 
/// 두 $Y 소스(손가락 보드·허리 모듈) 공용. 들어오는 프레임은 채널 i가 배열의
/// i*4 위치에 있는 벤더 배열이다.
/// 
/// 추적 단위 = 상태 키(StateKey). 키마다 하나의 Degraded 스트릭이 붕괴 채널 마스크를
/// 함께 들고 있으며, 마스크가 바뀔 때만 로그를 남긴다.
/// </summary>
public sealed class QuatChannelHealth
{
    private const LogSource DiagSource = LogSource.SerialPort;
    private readonly ILogManager _logManager;

    // 지속 시간 임계값
    private static readonly TimeSpan FaultConfirmDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan WarmupGrace = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StreamGapThreshold = TimeSpan.FromSeconds(2);

    private readonly ConcurrentDictionary<string, Streak> _streaks = new();
    private readonly ConcurrentDictionary<string, DateTime> _streamStartUtc = new();
    private readonly ConcurrentDictionary<string, DateTime> _lastFrameUtc = new();

    // ── 관측용(정상성 재검토) — 동작을 바꾸지 않는 추적 상태 ───────────────
    // norm=1 이탈 채널 마스크: 프레임별이 아니라 "마스크가 바뀔 때"만 로그
    private readonly ConcurrentDictionary<string, int> _observeMasks = new();

    public QuatChannelHealth(ILogManager logManager)
    {
        _logManager = logManager;
    }

    // ── 판정 ────────────────────────────────────────────────────────────────

    /// <summary>벤더 배열의 채널별 붕괴 마스크(비트 i = 채널 i)를 계산한다.</summary>

    public static int ScanDegenerate(float[] data, int channelCount)
    {
        int mask = 0;
        for (int ch = 0; ch < channelCount; ch++)
        {
            // A channel is scanned only if all four of its floats fit in the array. A short array
            // ends the scan, so missing channels never get a bit set. Example: with 22 floats and
            // channelCount 6, only channels 0 to 4 are checked.
            if (ch * 4 + 3 >= data.Length) break;
            // Bit i maps to channel i, so channelCount above 31 would overflow the int mask.
            if (QuatUtils.IsDegenerate(data, ch * 4)) mask |= 1 << ch;
        }
        return mask;
    }

    /// <summary>
    /// Degraded 프레임 보고 — 마스크 전이 로그 + 스트릭 갱신 + 재부팅 윈도우 억제,
    /// 그리고 호출부가 취할 데이터 경로 조치를 돌려준다.
    /// </summary>
    /// <param name="mask">붕괴 채널 마스크</param>
    /// <param name="held">홀드 대체 성공 여부(로그 문구 구분용)</param>
    public DegradedAction ReportDegraded(Context ctx, int mask, bool held)
    {
        DateTime now = DateTime.UtcNow;
        DateTime streamStart = TouchStream(ctx.PortName, now);

        // 재부팅 억제: 스트림 시작 후 5초는 '재부팅 초기화'로 본다 — Degraded는
        // 이 윈도우 안에서도 판정하되 경고 로그·fault 후보 타이머(3초)에서 제외한다.
        bool warming = now - streamStart < WarmupGrace;

        // A new streak starts with LastMask 0, so any non-zero first mask is logged as a
        // transition, and Frames reaching 1 marks it as "detected" rather than a channel change.
        Streak streak = _streaks.GetOrAdd(ctx.StateKey, _ => new Streak { StartUtc = now, LastMask = 0 });
        streak.Frames++;
        // While warming, the start time keeps moving forward, so the 3-second fault timer only
        // begins at the first degraded frame after the grace window. Example: stream starts at t=0
        // and collapses the whole time; warming ends at t=5, StartUtc is last set just before
        // that, and ConfirmFault is first returned near t=8.
        if (warming) streak.StartUtc = now; // 억제 동안 fault 후보 타이머도 보류(연속의 시작 = 유효 감시 시작)

        if (streak.LastMask != mask)
        {
            streak.LastMask = mask;
            string kind = KindLabel(ctx, mask);

            if (warming)
            {
                double left = (WarmupGrace - (now - streamStart)).TotalSeconds;
                _logManager.AddLog(
                    $"[{ctx.Tag}][{ctx.SideLabel}] {kind} during initialization: {Describe(ctx, mask)} — " +
                    $"waiting for sequential sensor boot (grace {left:F1}s remaining): {ctx.PortName}",
                    LogSource.SerialPort, LogLevel.Info);
            }
            else
            {
                string state = streak.Frames == 1 ? $"{kind} detected" : $"{kind} channel change";
                string resolution = held
                    ? "held at the last good value"
                    : "no hold reference available — this frame is not sent to the SDK";
                _logManager.AddLog(
                    $"[{ctx.Tag}][{ctx.SideLabel}] {state}: {Describe(ctx, mask)} — {resolution}: {ctx.PortName}",
                    LogSource.SerialPort, LogLevel.Warning);
            }
        }

        // Warm-up is checked before FaultConfirmed, so a confirmed streak whose port restarts its
        // stream reports WarmingUp until the grace window ends.
        if (warming) return DegradedAction.WarmingUp;
        // Once confirmed, the key keeps returning Faulted on every degraded frame until a healthy
        // frame removes the streak or its state is cleared.
        if (streak.FaultConfirmed) return DegradedAction.Faulted;
        // fault 후보 타이머(3초) 미도달 = 일시 튐. 경과 시 확정 평가 전환.
        return now - streak.StartUtc >= FaultConfirmDelay
            ? DegradedAction.ConfirmFault
            : DegradedAction.Recover;
    }

    /// <summary>호출부가 3초↑ 연속을 확인하고 돌려보낸 확정 통보(로그 1회).</summary>
    public void ConfirmFault(Context ctx, int mask)
    {
        // If the streak is already gone, for example because a healthy frame or ClearState removed
        // it first, the confirmation is dropped without logging.
        if (!_streaks.TryGetValue(ctx.StateKey, out Streak? streak)) return;
        streak.FaultConfirmed = true;
        double seconds = (DateTime.UtcNow - streak.StartUtc).TotalSeconds;
        _logManager.AddLog(
            $"[{ctx.Tag}][{ctx.SideLabel}] Sensor fault confirmed — {Describe(ctx, mask)} " +
            $"{KindLabel(ctx, mask)} persisted {seconds:F1}s ({streak.Frames} frames). " +
            $"Hardware inspection required: {ctx.PortName}",
            LogSource.SerialPort, LogLevel.Critical);
    }

    /// <summary>
    /// 정상 프레임 보고 — 프레임 도달 기록, 스트릭 정리(복구 로그 포함), norm 관측.
    /// </summary>
    public void ReportHealthy(Context ctx, int channelCount)
    {
        // 프레임 도달 기록(2초↑ 공백이면 새 스트림 = 워밍업 윈도우 재개방).
        TouchStream(ctx.PortName, DateTime.UtcNow);

        // Any healthy frame ends the streak, whatever its length. Recovery is logged only if a
        // non-zero mask was recorded, so a streak that only saw mask 0 goes away silently.
        if (_streaks.TryRemove(ctx.StateKey, out Streak? old) && old.LastMask != 0)
        {
            double seconds = (DateTime.UtcNow - old.StartUtc).TotalSeconds;
            _logManager.AddLog(
                $"[{ctx.Tag}][{ctx.SideLabel}] Sensor recovered: {Describe(ctx, old.LastMask)} " +
                $"— persisted {seconds:F1}s ({old.Frames} frames): {ctx.PortName}",
                LogSource.SerialPort, LogLevel.Info);
        }

        ObserveNorms(ctx, channelCount);
    }

    /// <summary>이 상태 키가 확정된 fault 상태인지(채널 무관).</summary>
    public bool IsFaultConfirmed(string stateKey)
        => _streaks.TryGetValue(stateKey, out Streak? streak) && streak.FaultConfirmed;

    /// <summary>이 상태 키가 진행 중인 Degraded 스트릭을 가지는지.</summary>
    public bool HasActiveStreak(string stateKey)
        => _streaks.TryGetValue(stateKey, out Streak? streak) && streak.LastMask != 0;

    /// <summary>
    /// 포트의 스트림 시작/최근 프레임 기록을 지워 다음 프레임부터 워밍업 윈도우를 다시 연다.
    /// </summary>
    public void ClearWarmup(string portName)
    {
        // Both entries are removed, so the next frame finds no last-frame time, skips the gap
        // check and starts a new stream through GetOrAdd.
        _streamStartUtc.TryRemove(portName, out _);
        _lastFrameUtc.TryRemove(portName, out _);
    }

    /// <summary>전 상태 초기화.</summary>
    public void ClearAllState()
    {
        _streaks.Clear();
        _observeMasks.Clear();
        _streamStartUtc.Clear();
        _lastFrameUtc.Clear();
    }

    /// <summary>이 상태 키의 스트릭·관측 상태를 제거한다.
    /// 상태 키가 장치를 구분하므로 다른 장치 상태는 건드리지 않는다.</summary>
    public void ClearState(string stateKey)
    {
        // Stream timing is keyed by port, not by state key, so it is kept here. ClearWarmup clears
        // it.
        _streaks.TryRemove(stateKey, out _);
        _observeMasks.TryRemove(stateKey, out _);
    }

    /// <summary>프레임 도달을 기록하고 스트림 시작 시각(없으면 신설)을 돌려준다.
    /// 2초↑ 공백은 같은 포트의 새 스트림으로 본다.</summary>
    private DateTime TouchStream(string portName, DateTime now)
    {
        // A gap strictly longer than 2 seconds since the last frame on this port resets the stream
        // start, which reopens the 5-second warm-up window. Example: frames at t=10 and t=12.5
        // give a 2.5-second gap, so warm-up runs again until t=17.5.
        if (_lastFrameUtc.TryGetValue(portName, out DateTime last) && now - last > StreamGapThreshold)
            _streamStartUtc[portName] = now;
        _lastFrameUtc[portName] = now;
        // On the first frame for a port, GetOrAdd creates the start time. After a reset above, the
        // value just written is returned.
        return _streamStartUtc.GetOrAdd(portName, now);
    }

    // ── norm 관측(Trace, 동작 불변) ────────────────────────────────────────
    private void ObserveNorms(Context ctx, int channelCount)
    {
        // norm=1 이탈 채널 — 매 정상 프레임 경로이므로 Trace 비활성 시 바로 종료, 마스크 변화 때만 로그
        if (!_logManager.IsEnabled(LogSource.SerialPort, LogLevel.Trace)) return;
        int abnormalMask = 0;
        for (int ch = 0; ch < channelCount; ch++)
        {
            float[]? q = ctx.ChannelQuat(ch);
            if (q == null) continue;
            float norm = NormOf(q);
            // NaN 제외, |norm-1| > 0.1 이면 이탈
            if (!float.IsNaN(norm) && Math.Abs(norm - 1f) > 0.1f) abnormalMask |= 1 << ch;
        }

        // With no stored entry the previous mask counts as 0, so the "returned to normal" log
        // appears only after an abnormal mask was recorded.
        int previous = _observeMasks.TryGetValue(ctx.StateKey, out int p) ? p : 0;
        if (abnormalMask == previous) return;

        _observeMasks[ctx.StateKey] = abnormalMask;
        if (abnormalMask == 0)
        {
            _logManager.AddLog(
                $"[{ctx.Tag}][{ctx.SideLabel}] Norm returned to normal: {ctx.PortName}",
                LogSource.SerialPort, LogLevel.Trace);
        }
        else
        {
            _logManager.AddLog(
                $"[{ctx.Tag}][{ctx.SideLabel}] Abnormal norm observed (not gated): " +
                $"{Describe(ctx, abnormalMask)}: {ctx.PortName}",
                LogSource.SerialPort, LogLevel.Trace);
        }
    }

    private static string Describe(Context ctx, int mask)
    {
        StringBuilder sb = new();
        // The loop stops once no set bits remain above ch, so only channels up to the highest set
        // bit are visited. A zero mask produces an empty string.
        for (int ch = 0; mask >> ch != 0; ch++)
        {
            if ((mask & (1 << ch)) == 0) continue;
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(ctx.ChannelLabel(ch));
            float[]? q = ctx.ChannelQuat(ch);
            if (q == null) sb.Append(" no-value");
            else if (IsAllZero(q)) sb.Append(" (0,0,0,0)");
            else sb.Append($" ({q[0]:F3},{q[1]:F3},{q[2]:F3},{q[3]:F3}) norm={NormOf(q):F3}");
        }
        return sb.ToString();
    }

    private static string KindLabel(Context ctx, int mask)
    {
        for (int ch = 0; mask >> ch != 0; ch++)
        {
            if ((mask & (1 << ch)) == 0) continue;
            float[]? q = ctx.ChannelQuat(ch);
            // The zero-value label is used only when every flagged channel is exactly (0,0,0,0). A
            // missing value or any non-zero channel turns the whole mask into "quaternion
            // collapse".
            if (q == null || !IsAllZero(q)) return "quaternion collapse";
        }
        return "zero-value (0,0,0,0) data";
    }

    private static bool IsAllZero(float[] q)
        => q[0] == 0f && q[1] == 0f && q[2] == 0f && q[3] == 0f;

    private static float NormOf(float[] q)
        => MathF.Sqrt(QuatUtils.Norm2(q, 0));

    /// <summary>손가락 채널 라벨(순서: THUMB·INDEX·MIDDLE·RING·PINKY·BACK).</summary>
    public static string FingerName(int channel) => channel switch
    {
        0 => "THUMB", 1 => "INDEX", 2 => "MIDDLE", 3 => "RING", 4 => "PINKY", 5 => "BACK", _ => $"CH{channel}",
    };

    /// <summary>상태 키의 진행 중인 Degraded 스트릭.</summary>
    private sealed class Streak
    {
        public DateTime StartUtc;
        public int Frames;
        public int LastMask;
        public bool FaultConfirmed;
    }

    /// <summary>ReportDegraded의 처리 결과 — 호출부 데이터 경로 분기 힌트.</summary>
    public enum DegradedAction
    {
        /// <summary>재부팅 억제 윈도우 안.</summary>
        WarmingUp,
        /// <summary>일시 튐(3초 미만).</summary>
        Recover,
        /// <summary>fault 후보(3초↑) — 호출부가 ConfirmFault로 확정 통보한다.</summary>
        ConfirmFault,
        /// <summary>fault 확정 후.</summary>
        Faulted,
    }

    /// <summary>채널 건강 상태 추적 스코프 — 한 $Y 소스(손/허리) 기준.</summary>
    /// <param name="StateKey">상태 키 — 장치 구분용.</param>
    /// <param name="PortName">로그용 원본 포트명</param>
    /// <param name="Tag">로그 태그</param>
    /// <param name="SideLabel">로그 라벨(LEFT/RIGHT/WAIST)</param>
    /// <param name="ChannelLabel">채널 라벨 조회</param>
    /// <param name="ChannelQuat">채널별 원본 쿼터니언 조회</param>
    public readonly record struct Context(
        string StateKey,
        string PortName,
        string Tag,
        string SideLabel,
        Func<int, string> ChannelLabel,
        Func<int, float[]?> ChannelQuat);
}
