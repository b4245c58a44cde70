using CommunityToolkit.Mvvm.ComponentModel;

namespace Spine.MVVM.ViewModel;

/// <summary>
/// One entry of the feedback strength ComboBox; the level is also the option's index.
/// </summary>
public partial class StrengthOption : ObservableObject
{
    public int Level { get; }

    [ObservableProperty]
    private string _text;

    public StrengthOption(int level, string text)
    {
        Level = level;
        _text = text;
    }
}
