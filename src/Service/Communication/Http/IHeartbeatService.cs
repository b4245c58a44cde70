/*
 * A heartbeat that can be started and stopped and raises SessionInvalidated with a string.
 */
using System;

namespace Spine.Service.Communication.Http;

public interface IHeartbeatService
{
    event Action<string>? SessionInvalidated;
    bool IsRunning { get; }
    void Start();
    void Stop();
}
