/*
 * Declares actions on an AtlasDevice: async pings, a vibration chosen by command type, and a
 * synchronous call that turns off all finger vibration.
 */
using Spine.Common.Enums;
using Spine.MVVM.Model.Atlas;

namespace Spine.Service.Device;

public interface IAtlasDeviceActionService
{
	/// <summary>
	/// This overload defaults the count to 3 and takes no cancellation token.
	/// </summary>
	Task PingDeviceAsync(AtlasDevice device, int count = 3);
	Task PingDeviceAsync(AtlasDevice device, int count, CancellationToken ct);
	Task VibrateAsync(AtlasDevice device, AtlasDeviceCommandType commandType);
	void TurnOffAllFingerVibration(AtlasDevice device);
}
