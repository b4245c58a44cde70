/*
 * Filtering, writing to the file and raising the event all happen inside AddLog on the caller's
 * thread. The writer opens lazily on the first write and reopens whenever the target path changes,
 * and a lock makes writes and closes from several threads take turns.
 */
using System.IO;
using Spine.Common.Enums;
using Spine.MVVM.Model.Diagnostics;

namespace Spine.Service.Diagnostics;

/// <summary>
/// Keeps entries at or above MinimumLogLevel, raises LogAdded for each, and appends them to a
/// daily file under LogRootDirectory while file logging is on. File errors are swallowed.
/// </summary>
public class LogManager : ILogManager
{
    /// <summary>
    /// Guards _writer and _writerPath against concurrent writes and closes.
    /// </summary>
    private readonly object _fileLock = new();
    private StreamWriter? _writer;
    private string _writerPath = string.Empty;

    public bool IsLoggingEnabled => true;
    public bool IsFileLoggingEnabled { get; private set; }
    public LogLevel MinimumLogLevel { get; set; } = LogLevel.Info;
    public string LogRootDirectory { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spine", "Logs");

    public event Action<LogEntry>? LogAdded;

    /// <summary>
    /// The source is ignored, and IsLoggingEnabled is always true, so only the level decides.
    /// </summary>
    public bool IsEnabled(LogSource source, LogLevel level) => IsLoggingEnabled && level >= MinimumLogLevel;

    public void SetFileLoggingEnabled(bool enabled)
    {
        IsFileLoggingEnabled = enabled;
        // Enabling opens nothing here; the next logged entry opens the file.
        if (!enabled)
        {
            CloseWriter();
        }
    }

    public void SetLogDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        LogRootDirectory = path;
        // Closing makes the next write open a file in the new directory.
        CloseWriter();
    }

    public void AddLog(string message, LogSource source, LogLevel level)
    {
        if (!IsEnabled(source, level))
        {
            return;
        }

        var entry = new LogEntry(DateTime.Now, message, source, level);
        if (IsFileLoggingEnabled)
        {
            WriteToFile(entry);
        }

        // Listeners are still notified when the file write failed.
        LogAdded?.Invoke(entry);
    }

    public void Shutdown() => CloseWriter();

    private void WriteToFile(LogEntry entry)
    {
        lock (_fileLock)
        {
            try
            {
                // The name comes from the entry's date, so the first entry after midnight goes to
                // a new file.
                var path = Path.Combine(LogRootDirectory, $"spine-{entry.Timestamp:yyyyMMdd}.log");
                if (_writer == null || _writerPath != path)
                {
                    _writer?.Dispose();
                    Directory.CreateDirectory(LogRootDirectory);
                    // Appends to an existing day file, and AutoFlush puts each line on disk at
                    // once.
                    _writer = new StreamWriter(path, append: true) { AutoFlush = true };
                    _writerPath = path;
                }

                _writer.WriteLine($"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{entry.Level}] [{entry.Source}] {entry.Message}");
            }
            catch
            {
                // ignore log file failures
            }
        }
    }

    private void CloseWriter()
    {
        lock (_fileLock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
