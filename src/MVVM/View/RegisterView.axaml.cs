using Avalonia.Controls;

namespace Spine.MVVM.View;

public partial class RegisterView : UserControl
{
    public RegisterView()
    {
        // Loads the markup, whose compiled bindings expect a RegisterViewModel data context.
        InitializeComponent();
    }
}
