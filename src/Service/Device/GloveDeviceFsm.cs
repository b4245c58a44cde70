/*
 * Runs one glove device's connection lifecycle on a Stateless state machine. Callers fire
 * sample-quality triggers (GoodQuat, NaN, SensorFault) along with connect, disconnect and command
 * triggers. Each state's entry action updates the GloveDevice's comm status, connects or
 * disconnects it, or notifies the serial port manager. A command moves the machine into Busy and
 * starts a 150 ms background timer that fires CmdOK. Every transition stores its source in
 * _previousState, which Busy reads to decide where CmdOK leads.
 */
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.Service.Communication.Serial;
using Spine.Service.Diagnostics;
using Stateless;
using System.Diagnostics;

namespace Spine.Service.Device
{
    public sealed class GloveDeviceFsm : IDisposable
    {
        /// <summary>
        /// Busy lasts while a command runs, the Recovering states are left on the next GoodQuat,
        /// and Error is left only by Disconnect.
        /// </summary>
        public enum State
        {
            Offline,
            WaitingForData,
            Ready,
            Busy,
            RecoveringNaN,
            RecoveringInvalidData,
            RecoveringCmd,
            Error
        }

        /// <summary>
        /// CmdReq carries a GloveDeviceCommandType, so it must be fired through the two-argument
        /// Fire overload.
        /// </summary>
        public enum Trigger
        {
            Connect,
            GoodQuat,
            NaN,
            InvalidDataFound,
            CmdReq,
            CmdOK,
            CmdFail,
            Disconnect,
            SensorFault
        }

        private readonly string _portName;
        private readonly ILogManager _logManager;
        private readonly ISerialPortManager _serialPortManager;
        private readonly IGloveDeviceActionService _gloveDeviceActionService;
        private readonly GloveDevice _gloveDevice;

        private readonly StateMachine<State, Trigger> _sm;
        private readonly StateMachine<State, Trigger>.TriggerWithParameters<GloveDeviceCommandType> _cmdReqTrigger;

        /// <summary>
        /// Written by OnTransitioned, so while in Busy it holds the state Busy was entered from;
        /// ignored triggers leave it unchanged.
        /// </summary>
        private State _previousState = State.Offline;
        /// <summary>
        /// Set on entry to Busy and cleared only on entry to Offline, so it still names the last
        /// command after Busy is left.
        /// </summary>
        private GloveDeviceCommandType? _pendingCmd = null;
        private CancellationTokenSource? _cmdOkCts;

        public State CurrentState => _sm.State;

        public void Fire(Trigger t) => _sm.Fire(t);

        /// <summary>
        /// Any trigger other than CmdReq passed with a command is dropped without firing or
        /// logging.
        /// </summary>
        public void Fire(Trigger t, GloveDeviceCommandType cmdType)
        {
            if (t == Trigger.CmdReq)
                _sm.Fire(_cmdReqTrigger, cmdType);
        }

        public bool CanFire(Trigger t) => _sm.CanFire(t);

        public GloveDeviceCommandType? PendingCmd => _pendingCmd;

        public GloveDeviceFsm(GloveDevice gloveDevice, ILogManager logManager, ISerialPortManager serialPortManager, IGloveDeviceActionService gloveDeviceActionService)
        {
            _gloveDevice = gloveDevice;
            _portName = gloveDevice.PortName;
            _logManager = logManager;
            _serialPortManager = serialPortManager;
            _gloveDeviceActionService = gloveDeviceActionService;

            _sm = new StateMachine<State, Trigger>(State.Offline);
            _cmdReqTrigger = _sm.SetTriggerParameters<GloveDeviceCommandType>(Trigger.CmdReq);

            ConfigureStateMachine();
        }

        /// <summary>
        /// Dispose runs in finally so the source is released even if Cancel throws, and nulling the
        /// field makes repeated calls do nothing.
        /// </summary>
        private void CancelCmdOkTimer()
        {
            if (_cmdOkCts != null)
            {
                try { _cmdOkCts.Cancel(); }
                finally
                {
                    _cmdOkCts.Dispose();
                    _cmdOkCts = null;
                }
            }
        }

        /// <summary>
        /// Reached by Connect from every state except Error and WaitingForData, and by CmdOK after
        /// a NaN recovery; each entry reconnects the device.
        /// </summary>
        private void OnWaitingForData()
        {
            _gloveDevice.Connect();
            _gloveDevice.DeviceCommStatus = GloveDeviceCommStatus.Connecting;
        }

        private void OnOffline(StateMachine<State, Trigger>.Transition tr)
        {
            CancelCmdOkTimer();
            _pendingCmd = null;

            _gloveDevice.Disconnect();
            _gloveDevice.DeviceCommStatus = GloveDeviceCommStatus.Disconnected;
        }

        private void OnRecoveringNaN()
        {
            _gloveDevice.DeviceCommStatus = GloveDeviceCommStatus.Connecting;
        }

        private void OnRecoveringInvalidData()
        {
        }

        /// <summary>
        /// _pendingCmd still holds the failed command here, because only Offline clears it.
        /// </summary>
        private void OnRecoveringCmd()
        {
            _logManager.AddLog($"{_pendingCmd} command failed", LogSource.UserAction, LogLevel.Error);
        }

        private void OnReady()
        {
            _gloveDevice.DeviceCommStatus = GloveDeviceCommStatus.Connected;
        }

        /// <summary>
        /// Disconnects at the serial port manager as well as the device; Connect is ignored in
        /// Error, so Disconnect to Offline must come first.
        /// </summary>
        private void OnError()
        {
            _serialPortManager.Disconnect(_portName);
            _gloveDevice.Disconnect();
            _gloveDevice.DeviceCommStatus = GloveDeviceCommStatus.Error;
            _logManager.AddLog($"[{_portName}] Entered error state due to sensor fault — disconnected. Reconnection required", LogSource.Fsm, LogLevel.Error);
        }

        /// <summary>
        /// Replaces any earlier timer, so only the newest command's timer can fire. For example, a
        /// Disconnect 50 ms into a command enters Offline, which cancels the token; Task.Delay then
        /// throws OperationCanceledException and no CmdOK is fired. The Busy check also stops a
        /// late CmdOK after CmdFail or Connect has already ended the command.
        /// </summary>
        private void StartCmdOkTimer()
        {
            CancelCmdOkTimer();
            _cmdOkCts = new CancellationTokenSource();
            var ct = _cmdOkCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(150, ct).ConfigureAwait(false);
                    if (!ct.IsCancellationRequested && _sm.State == State.Busy)
                        _sm.Fire(Trigger.CmdOK);
                }
                catch (OperationCanceledException) { /* timer was cancelled - normal */ }
                catch { /* swallow to avoid crashing background thread */ }
            });
        }

        private void ConfigureStateMachine()
        {
            // Only Connect leaves Offline. Data arriving after a disconnect is ignored, and
            // CmdReq, CmdOK and CmdFail fall through to the unhandled-trigger warning.
            _sm.Configure(State.Offline)
               .OnEntry((Action<StateMachine<State, Trigger>.Transition>)OnOffline)
               .Permit(Trigger.Connect, State.WaitingForData)
               .Ignore(Trigger.NaN)
               .Ignore(Trigger.GoodQuat)
               .Ignore(Trigger.InvalidDataFound)
               .Ignore(Trigger.SensorFault) // no device to fault
               .Ignore(Trigger.Disconnect);

            // Waiting for first data sample to become available to confirm sensor readiness
            _sm.Configure(State.WaitingForData)
               .OnEntry(OnWaitingForData)
               .Permit(Trigger.GoodQuat, State.Ready)
               .Permit(Trigger.NaN, State.RecoveringNaN)
               .Permit(Trigger.SensorFault, State.Error)
               .Permit(Trigger.Disconnect, State.Offline)
               .Ignore(Trigger.InvalidDataFound)
               .Ignore(Trigger.Connect);

            // CmdOK and CmdFail are ignored here, so a result reported after the timer has already
            // returned to Ready is dropped.
            _sm.Configure(State.Ready)
               .OnEntry((Action<StateMachine<State, Trigger>.Transition>)(t =>
               {
                   if (t.Source == State.WaitingForData)
                   {
                       // Ready does its connect work only when first reached from WaitingForData.
                       // Returning from Busy or a recovering state does not call OnConnect again.
                       _serialPortManager.OnConnect(_portName); //we allow the data to be consumed in fs manager
                   }
                   // Every entry shows Connected again, also after a NaN or degenerate episode.
                   OnReady();
               }))
               .Permit(Trigger.CmdReq, State.Busy)
               .Permit(Trigger.NaN, State.RecoveringNaN)
               .Permit(Trigger.SensorFault, State.Error)
               .Permit(Trigger.Disconnect, State.Offline)
               .Permit(Trigger.Connect, State.WaitingForData)
               .Ignore(Trigger.GoodQuat)
               .Ignore(Trigger.CmdOK)
               .Ignore(Trigger.CmdFail)
               .Ignore(Trigger.InvalidDataFound);

            // Busy is entered only through CmdReq, so this entry always receives a command. CmdOK
            // goes back according to _previousState: from Ready to Ready, from RecoveringNaN to
            // WaitingForData, which reconnects and waits for a good sample. NaN is ignored so that
            // a bad sample does not abandon a running command.
            _sm.Configure(State.Busy)
               .OnEntryFrom(_cmdReqTrigger, (Action<GloveDeviceCommandType>)(cmd =>
               {
                   _pendingCmd = cmd;
                   StartCmdOkTimer();
                  
               }))
                .PermitDynamic(Trigger.CmdOK, () => _previousState == State.RecoveringNaN ? State.WaitingForData : State.Ready)
                .Permit(Trigger.CmdFail, State.RecoveringCmd)
                .Permit(Trigger.Connect, State.WaitingForData)            
                .Permit(Trigger.SensorFault, State.Error)
                .Permit(Trigger.Disconnect, State.Offline)
                .Ignore(Trigger.NaN)          
                .Ignore(Trigger.GoodQuat)
                .Ignore(Trigger.InvalidDataFound);

            // Shows Connecting until GoodQuat returns to Ready, whose entry restores Connected
            // without calling OnConnect again.
            _sm.Configure(State.RecoveringNaN)
               .OnEntry(OnRecoveringNaN)
               .Permit(Trigger.GoodQuat, State.Ready)
               .Permit(Trigger.CmdReq, State.Busy) // new cmd request can be allowed if not busy executing the NaN cmd
               .Permit(Trigger.SensorFault, State.Error)
               .Permit(Trigger.Disconnect, State.Offline)
               .Permit(Trigger.Connect, State.WaitingForData) //we wait for good data first
               .Ignore(Trigger.NaN)
               .Ignore(Trigger.InvalidDataFound);

            _sm.Configure(State.RecoveringInvalidData)
              .OnEntry(OnRecoveringInvalidData)
              .Permit(Trigger.GoodQuat, State.Ready)
              .Permit(Trigger.Disconnect, State.Offline)
              .Permit(Trigger.Connect, State.WaitingForData)
              .Permit(Trigger.SensorFault, State.Error)
              .Ignore(Trigger.NaN)
              .Ignore(Trigger.InvalidDataFound);

            // CmdReq is not permitted here, so a new command waits until a good sample has
            // returned the machine to Ready.
            _sm.Configure(State.RecoveringCmd)
              .OnEntry(OnRecoveringCmd)
              .Permit(Trigger.GoodQuat, State.Ready)
              .Permit(Trigger.Disconnect, State.Offline)
              .Permit(Trigger.Connect, State.WaitingForData)
              .Permit(Trigger.SensorFault, State.Error)
              .Ignore(Trigger.NaN)
              .Ignore(Trigger.InvalidDataFound);

            _sm.Configure(State.Error)
               .OnEntry((Action)OnError)
               .Permit(Trigger.Disconnect, State.Offline)
               .Ignore(Trigger.NaN)
               .Ignore(Trigger.GoodQuat)
               .Ignore(Trigger.InvalidDataFound)
               .Ignore(Trigger.SensorFault)
               .Ignore(Trigger.Connect);

            // Keeps _previousState current for Busy's CmdOK choice; the padding widths line the
            // trace entries up in columns.
            _sm.OnTransitioned(tr =>
            {
                _previousState = tr.Source;
                var line = $"[{_portName,-6}] FSM {tr.Source,-16} --({tr.Trigger,-14}) --> {tr.Destination,-16}";
                _logManager.AddLog(line, LogSource.Fsm, LogLevel.Trace);
            });

            // Instead of Stateless's default exception for a trigger with no permit or ignore in
            // the current state, such as CmdReq in Offline, logs a warning.
            _sm.OnUnhandledTrigger((state, trigger) =>
            {
                _logManager.AddLog($"[{_portName,-6}] FSM ignored disallowed trigger: {state} --({trigger})--> ?", LogSource.Fsm, LogLevel.Warning);
            });
        }

        /// <summary>
        /// Cancels only a pending command timer; it neither changes state nor disconnects the
        /// device.
        /// </summary>
        public void Dispose()
        {
            CancelCmdOkTimer();
        }
    }
}
