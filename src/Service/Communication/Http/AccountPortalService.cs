using Spine.Service.User;

namespace Spine.Service.Communication.Http;

/// <summary>
/// Opens the account portal signed in: issues a one-time SSO ticket for the online session and
/// hands the portal URL with that ticket to the browser.
/// </summary>
public class AccountPortalService : IAccountPortalService
{
    private const string PortalUrl = "https://portal.example";

    private readonly IUserService _userService;
    private readonly IAuthService _authService;
    private readonly IUrlOpenerService _urlOpener;

    public AccountPortalService(IUserService userService, IAuthService authService, IUrlOpenerService urlOpener)
    {
        _userService = userService;
        _authService = authService;
        _urlOpener = urlOpener;
    }

    public async Task<bool> OpenAccountManagementAsync()
    {
        // A ticket needs a live online session; an offline-lease session has no token.
        if (_userService.SessionMode != AuthSessionMode.OnlineJwt || string.IsNullOrWhiteSpace(_userService.AccessToken))
        {
            return false;
        }

        var result = await _authService.IssueSsoTicketAsync(_userService.AccessToken);
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.Data?.ticket))
        {
            return false;
        }

        return _urlOpener.Open($"{PortalUrl}/sso?ticket={Uri.EscapeDataString(result.Data.ticket)}");
    }
}
