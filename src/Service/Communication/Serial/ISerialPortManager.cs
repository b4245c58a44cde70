/*
 * Contract for opening, closing and writing to serial ports by name, with a separate disconnect
 * call used before firmware flashing.
 */
namespace Spine.Service.Communication.Serial;

public interface ISerialPortManager
{
    Task Connect(string portName);
    Task OnConnect(string portName);
    void Disconnect(string portName);
    void DisconnectForFlash(string portName);
    void Initialize();
    void Shutdown();
    bool IsOpen(string portName);
    void SendData(string portName, List<byte> packets);
}
