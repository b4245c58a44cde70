using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Spine.MVVM.ViewModel;

namespace Spine.MVVM.View;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        // Tunnel handlers run before the text boxes handle the key themselves.
        EmailBox.AddHandler(KeyDownEvent, OnEnterKeyDown, RoutingStrategies.Tunnel);
        PasswordBox.AddHandler(KeyDownEvent, OnEnterKeyDown, RoutingStrategies.Tunnel);
        PasswordBox.AddHandler(KeyDownEvent, OnPasswordKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnEnterKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is LoginViewModel vm && vm.LoginCommand.CanExecute(null))
        {
            vm.LoginCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Avalonia's KeyModifiers has no Caps Lock, so the state is inferred: the Caps Lock key
    /// toggles it, and a letter typed in upper case without Shift (or lower case with Shift)
    /// means it is on.
    /// </summary>
    private void OnPasswordKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not LoginViewModel vm)
            return;

        if (e.Key == Key.CapsLock)
        {
            vm.SetCapsLockState(!vm.IsCapsLockOn);
        }
        else if (e.KeySymbol is { Length: 1 } symbol && char.IsLetter(symbol[0])
                 && char.ToUpperInvariant(symbol[0]) != char.ToLowerInvariant(symbol[0]))
        {
            vm.SetCapsLockState(char.IsUpper(symbol[0]) != e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        }
    }
}
