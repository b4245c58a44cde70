using Spine.Common.Enums;

namespace Spine.Service.View;

/// <summary>
/// 뷰 매니저 인터페이스
/// 뷰 전환 시 관련 매니저를 제어하는 책임
/// </summary>
public interface IViewManager
{
    /// <summary>
    /// 뷰 변경 시 호출
    /// </summary>
    /// <param name="viewType">새로운 뷰 타입</param>
    void OnViewChanged(ViewType viewType);
}
