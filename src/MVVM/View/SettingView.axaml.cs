/*
 * Avalonia user control whose visual content is defined in XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Spine.MVVM.View
{
    public partial class SettingView : UserControl
    {
        public SettingView()
        {
            // Loads the XAML markup that builds this control's content.
            InitializeComponent();
        }
    }
}
