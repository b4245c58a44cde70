using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Spine.MVVM.View;

public partial class SettingView : UserControl
{
}
