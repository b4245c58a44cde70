/*
 * Immutable log entry: its time, message, source and severity.
 */
using Spine.Common.Enums;

namespace Spine.MVVM.Model.Diagnostics;

public sealed record LogEntry(DateTime Timestamp, string Message, LogSource Source, LogLevel Level);
