/*
 * Declares start and stop calls for a heartbeat, plus an event that carries a string.
 */
namespace Spine.MVVM.Service.Communication.Http;

public interface IHeartbeatService
{
    event Action<string> SessionInvalidated;

    bool IsRunning { get; }
    void Start();
    void Stop();
}
