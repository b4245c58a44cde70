/*
 * Contract returning a string identifier for the current machine's hardware.
 */
namespace Spine.Service.Offline;

public interface IHardwareIdService
{
    string GetHardwareId();
}
