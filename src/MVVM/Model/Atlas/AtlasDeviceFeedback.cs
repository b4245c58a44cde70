/*
 * Holds fifteen on/off flags, three numbered 0 to 2 for each of thumb, index, middle, ring and
 * pinky, for data binding through INotifyPropertyChanged. Every flag is a private field behind a
 * public property whose setter stores a changed value and then calls OnPropertyChanged, which
 * raises PropertyChanged with the property's own name. Writing a value equal to the stored one
 * does nothing, so repeated writes of the same state cause no binding updates. The class has no
 * constructor, so all flags start false.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Spine.MVVM.Model.Atlas;

/// <summary>
/// Callers change state only through the properties; writing the backing fields directly would skip
/// the notification and leave bound views out of date.
/// </summary>
public class AtlasDeviceFeedback : INotifyPropertyChanged
{
    // THUMB
    private bool _isThumb_0_Activated;
    /// <summary>
    /// Setting this to true twice in a row raises PropertyChanged once, on the first write, because
    /// the second write finds the stored value already equal.
    /// </summary>
    public bool IsThumb_0_Activated
    {
        get => _isThumb_0_Activated;
        set
        {
            if (_isThumb_0_Activated != value)
            {
                // The field is stored before the event is raised, so a handler that reads
                // IsThumb_0_Activated during the event already gets the new value.
                _isThumb_0_Activated = value;
                // No name is passed, so CallerMemberName fills in "IsThumb_0_Activated"; each of
                // the other fourteen setters gets its own name the same way.
                OnPropertyChanged();
            }
        }
    }

    private bool _isThumb_1_Activated;
    public bool IsThumb_1_Activated
    {
        get => _isThumb_1_Activated;
        set
        {
            if (_isThumb_1_Activated != value)
            {
                _isThumb_1_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isThumb_2_Activated;
    public bool IsThumb_2_Activated
    {
        get => _isThumb_2_Activated;
        set
        {
            if (_isThumb_2_Activated != value)
            {
                _isThumb_2_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    // INDEX
    private bool _isIndex_0_Activated;
    /// <summary>
    /// Index flags repeat the thumb pattern: compare first, store, then notify under the property's
    /// own name.
    /// </summary>
    public bool IsIndex_0_Activated
    {
        get => _isIndex_0_Activated;
        set
        {
            if (_isIndex_0_Activated != value)
            {
                _isIndex_0_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isIndex_1_Activated;
    public bool IsIndex_1_Activated
    {
        get => _isIndex_1_Activated;
        set
        {
            if (_isIndex_1_Activated != value)
            {
                _isIndex_1_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isIndex_2_Activated;
    public bool IsIndex_2_Activated
    {
        get => _isIndex_2_Activated;
        set
        {
            if (_isIndex_2_Activated != value)
            {
                _isIndex_2_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    // MIDDLE
    private bool _isMiddle_0_Activated;
    public bool IsMiddle_0_Activated
    {
        get => _isMiddle_0_Activated;
        set
        {
            if (_isMiddle_0_Activated != value)
            {
                _isMiddle_0_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isMiddle_1_Activated;
    public bool IsMiddle_1_Activated
    {
        get => _isMiddle_1_Activated;
        set
        {
            if (_isMiddle_1_Activated != value)
            {
                _isMiddle_1_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isMiddle_2_Activated;
    public bool IsMiddle_2_Activated
    {
        get => _isMiddle_2_Activated;
        set
        {
            if (_isMiddle_2_Activated != value)
            {
                _isMiddle_2_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    // RING
    private bool _isRing_0_Activated;
    /// <summary>
    /// Ring flags follow the same guard, so a true-to-false change raises exactly one event, and
    /// false-to-false raises none.
    /// </summary>
    public bool IsRing_0_Activated
    {
        get => _isRing_0_Activated;
        set
        {
            if (_isRing_0_Activated != value)
            {
                _isRing_0_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isRing_1_Activated;
    public bool IsRing_1_Activated
    {
        get => _isRing_1_Activated;
        set
        {
            if (_isRing_1_Activated != value)
            {
                _isRing_1_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isRing_2_Activated;
    public bool IsRing_2_Activated
    {
        get => _isRing_2_Activated;
        set
        {
            if (_isRing_2_Activated != value)
            {
                _isRing_2_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    // PINKY
    private bool _isPinky_0_Activated;
    public bool IsPinky_0_Activated
    {
        get => _isPinky_0_Activated;
        set
        {
            if (_isPinky_0_Activated != value)
            {
                _isPinky_0_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isPinky_1_Activated;
    public bool IsPinky_1_Activated
    {
        get => _isPinky_1_Activated;
        set
        {
            if (_isPinky_1_Activated != value)
            {
                _isPinky_1_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    private bool _isPinky_2_Activated;
    public bool IsPinky_2_Activated
    {
        get => _isPinky_2_Activated;
        set
        {
            if (_isPinky_2_Activated != value)
            {
                _isPinky_2_Activated = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The event stays null until a handler subscribes, which is why OnPropertyChanged invokes it
    /// conditionally.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// This method is protected, so a subclass can call it with an explicit name. A subclass call
    /// that passes no argument would report the calling member's own name instead.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        // With no subscribers the null-conditional call skips the invocation, so setters run
        // safely before any binding is attached.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
