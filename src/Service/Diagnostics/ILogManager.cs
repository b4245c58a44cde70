/*
 * Contract for the application log: entries are added with a source and a level, filtered against
 * a minimum level, broadcast through LogAdded, and optionally written to files under a root
 * directory that can be changed at run time.
 */
using Spine.Common.Enums;
using Spine.MVVM.Model.Diagnostics;

namespace Spine.Service.Diagnostics;

public interface ILogManager
{
    bool IsLoggingEnabled { get; }
    bool IsEnabled(LogSource source, LogLevel level);
    bool IsFileLoggingEnabled { get; }
    void SetFileLoggingEnabled(bool enabled);
    void AddLog(string message, LogSource source, LogLevel level);
    void Shutdown();

    event Action<LogEntry> LogAdded;
    LogLevel MinimumLogLevel { get; set; }

    string LogRootDirectory { get; }
    void SetLogDirectory(string path);
}
