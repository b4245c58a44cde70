/*
 * Code-behind for an Avalonia user control with no logic beyond construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Spine.MVVM.View;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Loads the paired XAML markup; without this call the control shows nothing.
        InitializeComponent();
    }
}
