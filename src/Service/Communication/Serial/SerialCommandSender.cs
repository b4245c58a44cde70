/*
 * Builds byte packets for glove device commands and passes them to a registered serial port
 * manager. Work for each port is serialized by a lock object created per port name. Vibrate
 * commands set the device's command type and send right away. Other commands go through the
 * device's state machine first and are dropped with a warning if the CmdReq trigger cannot fire.
 * Register must run before any send, or the packets are silently discarded.
 */
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.Service.Device;
using Spine.Service.Diagnostics;
using Spine.Store;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Spine.Service.Communication.Serial;

public class SerialCommandSender(GloveDeviceStore gloveDeviceStore, ILogManager logManager)
    : ISerialCommandSender
{
    private ISerialPortManager? _serialPortManager;

    /// <summary>
    /// GetOrAdd returns the same object for every later call with that name, so all senders on one
    /// port share one lock.
    /// </summary>
    private object GetPortLock(string portName) =>
        _portLocks.GetOrAdd(portName, _ => new object());
    
    private readonly ConcurrentDictionary<string, object>
        _portLocks = new();
    
    public void Register(ISerialPortManager serialPortManager)
    {
        _serialPortManager = serialPortManager;
    }
    public void SendCommand(string portName, List<byte> packets)
    {
        // With no manager registered, the null-conditional call does nothing.
        _serialPortManager?.SendData(portName, packets);
    }
    public void SendCommand(string portName, GloveDeviceCommandType commandType)
    {
        var device = gloveDeviceStore.GetDeviceByPortName(portName);
        // An unknown port name is ignored without logging.
        if (device == null) return;

        lock (GetPortLock(portName))
        {
            var packets = commandType switch
            {
                GloveDeviceCommandType.Client_Vibrate  => MakeHapticPackets(portName, device),
                GloveDeviceCommandType.Station_Vibrate => MakeHapticPackets(portName, device),
                GloveDeviceCommandType.Station_MuxRestart => [0x92, 0x3F],
                GloveDeviceCommandType.Station_Restart => [0x9A, 0x2F],
                _ => throw new InvalidOperationException($"Unsupported commandType: {commandType}"),
            };
            
            // bypass fsm
            if (commandType == GloveDeviceCommandType.Client_Vibrate ||
                commandType == GloveDeviceCommandType.Station_Vibrate)
            {
                // Vibrate commands skip the state machine and only record the command type before
                // sending.
                device.DeviceCommandType = commandType;
                SendCommand(portName, packets);
                return;
            }
            
            // fsm
            if (!device.Fsm.CanFire(GloveDeviceFsm.Trigger.CmdReq))
            {
                logManager.AddLog($"Command type: {commandType} send failed, Fsm state: {device.Fsm.CurrentState}", LogSource.Fsm, LogLevel.Warning);
                return;
            }

            // The command type travels as the trigger's parameter. Firing comes before recording
            // the type and before sending, so the machine has changed state before bytes go out.
            device.Fsm.Fire(GloveDeviceFsm.Trigger.CmdReq, commandType);
            device.DeviceCommandType = commandType;
            logManager.AddLog($"Command sent: {commandType} → {portName}", LogSource.Fsm, LogLevel.Info);
            SendCommand(portName, packets);
        }
    }

    /// <summary>
    /// Sixteen entries, indexed by a high nibble from 0 to 15.
    /// </summary>
    private readonly List<byte> LUT =
        [
            0b00000000, 0b00001000, 0b00001010, 0b00000010,
            0b00001110, 0b00000110, 0b00000100, 0b00001100,
            0b00000110, 0b00001110, 0b00001100, 0b00000100,
            0b00001000, 0b00000000, 0b00000010, 0b00001010
        ];

    /// <summary>
    /// Returns seven bytes: two fixed header bytes, then one byte per finger carrying its strength
    /// in the high nibble. The low nibbles are filled in by the chained step at the end.
    /// </summary>
    private List<byte> MakeHapticPackets(string portName, GloveDevice device)
    {
        var packets = new List<byte>(7);

        // 고정 2 Byte 선두 패킷
        const byte firstRequestByte = (0b1001 << 4) | 0b0000;
        packets.Add(firstRequestByte);
        const byte secondRequestByte = 0b0000 << 4;
        packets.Add(secondRequestByte);

        List<Finger> fingers =  [Finger.Thumb, Finger.Index, Finger.Middle, Finger.Ring, Finger.Pinky];
        // For the left hand, the finger order is reversed, so the pinky comes first.
        if (gloveDeviceStore.GetDeviceRoleByPortName(portName) == GloveDeviceRole.LeftHand) fingers.Reverse();
        
        foreach (var finger in fingers)
        {
            // The strength is cast to byte and shifted four places, so only its low four bits
            // survive. For example, 3 becomes 0x30.
            var value = (byte)((byte)device.VibrationProfile.GetStrength(finger) << 4);
            packets.Add(value);
        }
        
        // 이하 체크섬 신호
        packets[^1] |= 0b00001111;

        // Runs backward, ORing into each byte the table entry picked by the next byte's high
        // nibble. For example, if the next byte is 0x30, entry 3 (0b0010) is added. The last
        // byte's low nibble is fixed at 1111 beforehand.
        for (var i = packets.Count - 2; i >= 0; i--)
        {
            packets[i] |= LUT[packets[i + 1] >> 4];
        }
        
        return packets;
    }
}
