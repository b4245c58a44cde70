namespace Spine.Service.View;

/// <summary>
/// 윈도우 리사이즈 애니메이션 서비스.
/// </summary>
public interface IWindowAnimationService
{
    /// <summary>
    /// When false, calls to AnimateToSize are not expected to resize the window.
    /// </summary>
    bool IsWindowResizeSupported { get; }

    /// <summary>
    /// 윈도우를 DP 값까지 애니메이션
    /// </summary>
    Task AnimateToSize(double targetWidthDp, double targetHeightDp);
}
