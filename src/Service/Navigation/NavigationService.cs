using Spine.Common.Enums;
using Spine.Service.View;
using Spine.Store;

namespace Spine.Service.Navigation;

/// <summary>
/// Sets the page in the store, then lets the view manager react to the switch.
/// </summary>
public class NavigationService : INavigationService
{
    private readonly MainNavigationStore _store;
    private readonly IViewManager _viewManager;

    public NavigationService(MainNavigationStore store, IViewManager viewManager)
    {
        _store = store;
        _viewManager = viewManager;
    }

    public void Navigate(ViewType viewType)
    {
        _store.CurrentView = viewType;
        _viewManager.OnViewChanged(viewType);
    }
}
