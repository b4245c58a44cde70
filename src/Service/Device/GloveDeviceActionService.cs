/*
 * Sends glove commands through the serial sender, addressed by the device's port name, and logs
 * the user-triggered actions. Before each Station_Vibrate send, the code first writes a strength
 * for every finger into the device's VibrationProfile, so that profile update has to come before
 * the send. The ping routine repeats this on/off pair as a cancellable pulse train. A restart also
 * fires the device FSM's Connect trigger after the command goes out.
 */
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.Service.Communication.Serial;
using Spine.Service.Diagnostics;

namespace Spine.Service.Device;

public class GloveDeviceActionService : IGloveDeviceActionService
{
    private readonly ISerialCommandSender _serialCommandSender;
    private readonly ILogManager _logManager;

    public GloveDeviceActionService(ISerialCommandSender serialCommandSender, ILogManager logManager)
    {
        _serialCommandSender = serialCommandSender;
        _logManager = logManager;
    }

    public Task PingDeviceAsync(GloveDevice device, int count = 3) =>
        PingDeviceAsync(device, count, CancellationToken.None);

    /// <summary>
    /// Each pass turns all fingers to 1, sends, waits 180 ms, then turns them to 0 and sends again.
    /// With count 3 that makes three pulses and two gaps, about 900 ms in all. Cancellation is
    /// caught, so the returned task completes normally instead of as cancelled.
    /// </summary>
    public async Task PingDeviceAsync(GloveDevice device, int count, CancellationToken ct)
    {
        try
        {
            for (int i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                SetAllFingerVibrationStrength(device, 1);
                _serialCommandSender.SendCommand(device.PortName, GloveDeviceCommandType.Station_Vibrate);
                await Task.Delay(180, ct).ConfigureAwait(false);
                SetAllFingerVibrationStrength(device, 0);
                _serialCommandSender.SendCommand(device.PortName, GloveDeviceCommandType.Station_Vibrate);
                // The last pulse gets no trailing delay, so the method returns right after the
                // final off command.
                if (i < count - 1)
                    await Task.Delay(180, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The method does its work synchronously; the await on a completed task only satisfies the
    /// async signature.
    /// </summary>
    public async Task VibrateAsync(GloveDevice device, GloveDeviceCommandType commandType)
    {
        _serialCommandSender.SendCommand(device.PortName, commandType);

        _logManager.AddLog(
            $"Vibration command sent: {device.PortName}",
            LogSource.UserAction,
            LogLevel.Info);

        await Task.CompletedTask;
    }

    public void TurnOffAllFingerVibration(GloveDevice device)
    {
        SetAllFingerVibrationStrength(device, 0);
        _serialCommandSender.SendCommand(device.PortName, Common.Enums.GloveDeviceCommandType.Station_Vibrate);
    }

    public void SendMuxRestart(GloveDevice device)
    {
        _serialCommandSender.SendCommand(device.PortName, GloveDeviceCommandType.Station_MuxRestart);

        _logManager.AddLog(
            $"MuxRestart test command sent: {device.PortName}",
            LogSource.UserAction,
            LogLevel.Info);
    }

    public void SendRestart(GloveDevice device)
    {
        _serialCommandSender.SendCommand(device.PortName, GloveDeviceCommandType.Station_Restart);

        _logManager.AddLog(
            $"Restart test command sent: {device.PortName}",
            LogSource.UserAction,
            LogLevel.Info);

        // After the restart command, the FSM is moved with the Connect trigger, the same trigger
        // the state service fires when it connects.
        device.Fsm.Fire(GloveDeviceFsm.Trigger.Connect);
    }

    private void SetAllFingerVibrationStrength(GloveDevice device, int strength)
    {
        // Enum.GetValues walks every Finger member, so a Finger value added later is covered
        // without changing this loop.
        foreach (Finger finger in Enum.GetValues(typeof(Finger)))
        {
            device.VibrationProfile.SetStrength(finger, strength);
        }
    }
}
