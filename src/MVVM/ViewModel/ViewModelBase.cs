using CommunityToolkit.Mvvm.ComponentModel;

namespace Spine.MVVM.ViewModel;

/// <summary>
/// Base of every view model that ViewLocator turns into a view.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
