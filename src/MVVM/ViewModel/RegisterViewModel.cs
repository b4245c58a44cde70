using CommunityToolkit.Mvvm.Input;
using Spine.Service;
using Spine.Service.Localization;

namespace Spine.MVVM.ViewModel
{
    /// <summary>
    /// Register screen. Accounts are created on the account portal (the auth API has no register
    /// call), so Register opens the portal's register page; Back returns to the login screen.
    /// </summary>
    public partial class RegisterViewModel : ViewModelBase
    {
        private readonly ILocalizationService _localizationService;
        private readonly IUrlOpenerService _urlOpener;

        public event Action? OnBackToLogin;

        public RegisterViewModel(ILocalizationService localizationService, IUrlOpenerService urlOpener)
        {
            _localizationService = localizationService;
            _urlOpener = urlOpener;
        }

        public string RegisterTitle => _localizationService.GetString("Register_Title");
        public string EmailLabel => _localizationService.GetString("Login_EmailLabel");
        public string PasswordLabel => _localizationService.GetString("Login_PasswordLabel");
        public string ConfirmPasswordLabel => _localizationService.GetString("Register_ConfirmPasswordLabel");
        public string RegisterButton => _localizationService.GetString("Register_Button");
        public string BackHomeButton => _localizationService.GetString("Register_BackHome");

        [RelayCommand]
        private void Register()
        {
            _urlOpener.Open("https://portal.example/register");
        }

        [RelayCommand]
        private void BackHome()
        {
            OnBackToLogin?.Invoke();
        }
    }
}
