/*
 * Declares per-device state calls: connect, disconnect or toggle the connection, start or stop
 * vibration, and ask whether the device is connected.
 */
using Spine.MVVM.Model.Atlas;

namespace Spine.Service.Device;

public interface IAtlasDeviceStateService
{
    void Connect(AtlasDevice device);
    void Disconnect(AtlasDevice device);
    void ToggleConnection(AtlasDevice device);
    
    void StartVibration(AtlasDevice device);
    void StopVibration(AtlasDevice device);
    
    bool IsConnected(AtlasDevice device);
}
