/*
 * Contract for requesting firmware versions from one or all serial ports and passing back the raw
 * bytes each port returns.
 */
namespace Spine.Service.Communication.Serial.FirmwareVersion;

public interface IFirmwareVersionService
{
    Task RequestFirmwareVersionAsync(string portName);
    void AppendRawData(string portName, byte[] data);
    Task RequestAllAsync();
}
