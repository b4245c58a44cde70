/*
 * Contract for assertion-style checks in strong and weak forms, and for a deliberate crash with a
 * message.
 */
using System.Runtime.CompilerServices;

namespace Spine.Service.Diagnostics;

public interface IDebugGuard
{
    void StrongCheck(bool condition, string message = "Check failed!");
    void WeakCheck(bool condition, string message = "Check failed!");
    /// <summary>
    /// The caller attributes let the compiler fill in the calling file, member and source location,
    /// so callers pass only the message.
    /// </summary>
    void Crash(string message = "Application crashed!", [CallerFilePath] string sourceFilePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
}
