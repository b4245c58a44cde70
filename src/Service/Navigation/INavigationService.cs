using Spine.Common.Enums;

namespace Spine.Service.Navigation;

/// <summary>
/// 네비게이션 서비스 인터페이스
/// View 이동을 중앙에서 관리
/// </summary>
public interface INavigationService
{
    /// <summary>
    /// 주어진 페이지로 이동합니다.
    /// </summary>
    void Navigate(ViewType viewType);
}
