using Spine.Common.Enums;

namespace Spine.Store;

/// <summary>
/// Holds the page shown on the main screen; CurrentViewChanged is raised only on a change.
/// </summary>
public class MainNavigationStore
{
    private ViewType _currentView = ViewType.Home;

    public event Action<ViewType>? CurrentViewChanged;

    public ViewType CurrentView
    {
        get => _currentView;
        set
        {
            if (_currentView == value) return;
            _currentView = value;
            CurrentViewChanged?.Invoke(value);
        }
    }
}
