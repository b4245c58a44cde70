/*
 * Returns a hardware id string through a single synchronous call.
 */
namespace Spine.MVVM.Service.Offline;

public interface IHardwareIdService
{
	string GetHardwareId();
}
