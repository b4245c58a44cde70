/*
 * Holds an alert's text and a command that runs the caller-supplied close callback when the alert
 * is dismissed.
 */
using CommunityToolkit.Mvvm.Input;

namespace Spine.MVVM.ViewModel;

public sealed class DeviceAlertEntry
{
    public string Message { get; }

    public System.Windows.Input.ICommand CloseCommand { get; }

    public DeviceAlertEntry(string message, System.Action onClose)
    {
        Message = message;
        CloseCommand = new RelayCommand(onClose);
    }
}
