using Spine.Common.Enums;
using Spine.Service.View.Device;

namespace Spine.Service.View;

/// <summary>
/// Leaving the Device page clears its per-device view state (an open feedback panel).
/// </summary>
public class ViewManager : IViewManager
{
    private readonly IDeviceViewStateManager _deviceViewStateManager;
    private ViewType _currentView = ViewType.Home;

    public ViewManager(IDeviceViewStateManager deviceViewStateManager)
    {
        _deviceViewStateManager = deviceViewStateManager;
    }

    public void OnViewChanged(ViewType viewType)
    {
        if (_currentView == ViewType.Device && viewType != ViewType.Device)
            _deviceViewStateManager.Clear();
        _currentView = viewType;
    }
}
