namespace Spine.Common.Enums;

/// <summary>
/// Where a log entry comes from.
/// </summary>
public enum LogSource
{
    Server,
    SerialPort,
    Fsm,
    Osc,
    Firmware,
    UserAction,
    HandVisualization
}

/// <summary>
/// Ordered by severity, so a minimum level is compared with <c>&gt;=</c>.
/// </summary>
public enum LogLevel
{
    Trace,
    Debug,
    Info,
    Warning,
    Error,
    Critical
}
