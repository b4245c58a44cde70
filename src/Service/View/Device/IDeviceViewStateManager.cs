/*
 * Contract with a single Clear call that resets device view state.
 */
namespace Spine.Service.View.Device;

public interface IDeviceViewStateManager
{
    void Clear();
}
