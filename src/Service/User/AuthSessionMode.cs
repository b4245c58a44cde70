namespace Spine.Service.User;

/// <summary>
/// 현재 로그인 세션이 어떻게 성립했는지.
/// </summary>
public enum AuthSessionMode
{
    /// <summary>
    /// None means no session; OfflineLease means login came from a stored lease instead of the
    /// server.
    /// </summary>
    None,
    OnlineJwt,
    OfflineLease,
}
