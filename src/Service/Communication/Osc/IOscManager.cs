using Spine.Common.Enums;

namespace Spine.Service.Communication.Osc;

/// <summary>
/// OSC 通信管理器接口。
/// </summary>
public interface IOscManager
{
    /// <summary>
    /// Starts the OSC channel that raises HandQuatReceived; call Shutdown to stop it.
    /// </summary>
    void Initialize();
    void Shutdown();

    /// <summary>
    /// 每次收到一帧手部数据后触发。
    /// 提供 HandSide 和四元数数组。
    /// </summary>
    event Action<HandSide, float[]>? HandQuatReceived;
}
