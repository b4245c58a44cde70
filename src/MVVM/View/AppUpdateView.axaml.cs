/*
 * Code-behind that only loads this view's XAML markup.
 */
using Avalonia.Controls;

namespace Spine.MVVM.View;

public partial class AppUpdateView : UserControl
{
    public AppUpdateView()
    {
        InitializeComponent();
    }
}
