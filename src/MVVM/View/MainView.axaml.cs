using Avalonia.Controls;

namespace Spine.MVVM.View
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            // Loads the paired AXAML markup, building this control's visual tree.
            InitializeComponent();
        }
    }
}
