using Microsoft.Extensions.DependencyInjection;
using Spine.MVVM.ViewModel;

namespace Spine.Service.View.Device;

/// <summary>
/// Clear closes the Device page's feedback panel. The device view model is resolved on use, so
/// it may itself depend on this manager.
/// </summary>
public class DeviceViewStateManager : IDeviceViewStateManager
{
    private readonly IServiceProvider _services;

    public DeviceViewStateManager(IServiceProvider services)
    {
        _services = services;
    }

    public void Clear()
    {
        _services.GetRequiredService<DeviceViewModel>().CloseFeedback();
    }
}
