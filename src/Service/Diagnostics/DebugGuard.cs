using System.Runtime.CompilerServices;
using Spine.Common.Enums;

namespace Spine.Service.Diagnostics;

/// <summary>
/// A failed StrongCheck throws, a failed WeakCheck is only logged as a warning, and Crash logs
/// a critical entry with its call site and throws.
/// </summary>
public class DebugGuard : IDebugGuard
{
    private readonly ILogManager _logManager;

    public DebugGuard(ILogManager logManager)
    {
        _logManager = logManager;
    }

    public void StrongCheck(bool condition, string message = "Check failed!")
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    public void WeakCheck(bool condition, string message = "Check failed!")
    {
        if (!condition)
        {
            _logManager.AddLog(message, LogSource.UserAction, LogLevel.Warning);
        }
    }

    public void Crash(string message = "Application crashed!", [CallerFilePath] string sourceFilePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
    {
        var text = $"{message} ({Path.GetFileName(sourceFilePath)}:{lineNumber} {memberName})";
        _logManager.AddLog(text, LogSource.UserAction, LogLevel.Critical);
        throw new InvalidOperationException(text);
    }
}
