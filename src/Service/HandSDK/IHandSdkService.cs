using Spine.Common.Enums;
using Spine.MVVM.Model.Calibration;

namespace Spine.Service.HandSDK;

/// <summary>
/// Per-hand calibration progress state reported by the engine.
/// </summary>
public enum CalibPhase
{
    Idle,
    Ready,
    Capturing,
    Processing,
    /// <summary>
    /// Failed pairs with CalibReason, which gives the cause.
    /// </summary>
    Failed,
    Done
}

/// <summary>
/// 재앵커 실패 사유. 라벨은 뷰에서 표시하므로 모델/VM은 enum만.
/// </summary>
public enum CalibReason
{
    /// <summary>
    /// None is used while no failure has been recorded.
    /// </summary>
    None,
    FlatNotLevel,     // Flat: 양손 손등이 수평이 아님
    FistNotCurled,    // Fist: 손가락이 충분히 말리지 않음
    PinchNoContact,   // Pinch: 두 손끝 접촉 미감지
    PoseDrifted,      // 현재 자세가 기존 보정과 크게 다름
    WorkerFailed,     // 워커 처리 실패
    CaptureStalled,   // 캡처 무응답
}

/// <summary>
/// Hand SDK 서비스 인터페이스
/// 데이터 처리 엔진으로의 모든 호출을 담당하는 서비스
/// </summary>
public interface IHandSdkService : IDisposable
{
    /// <summary>
    /// 현재 로드된 프로필 이름
    /// </summary>
    string? CurrentProfile { get; }

    /// <summary>
    /// 로드된 엔진 모델 요약
    /// </summary>
    string ModelSummary();

    /// <summary>
    /// 엔진 진단 메시지 drain.
    /// </summary>
    IReadOnlyList<string> DrainDiagnostics();

    /// <summary>
    /// Atlas 원본 데이터 변환
    /// </summary>
    /// <param name="rawData">원본 센서 데이터</param>
    /// <param name="side">손 방향</param>
    /// <returns>필터링된 Atlas 데이터</returns>
    float[] ProcessAtlas(float[] rawData, HandSide side);

    /// <summary>
    /// Axis 원본 데이터 변환
    /// </summary>
    /// <param name="rawData">원본 센서 데이터</param>
    /// <param name="side">손 방향</param>
    /// <returns>필터링된 Axis 데이터</returns>
    float[] ProcessAxis(float[] rawData, HandSide side);

    /// <summary>조인트 스칼라 스냅샷 (이름 + 값)</summary>
    (string[] names, float[] values) GetJointScalars(HandSide side);

    /// <summary>월드 변환</summary>
    float[] WorldTransforms(HandSide side);

    /// <summary>로컬 사원수</summary>
    float[] Quaternions(HandSide side);

    /// <summary>출력 링크 이름</summary>
    IReadOnlyList<string> OutputLinkNames(HandSide side);

    /// <summary>리셋 기준선 월드 변환</summary>
    float[] RestWorldTransforms(HandSide side);

    /// <summary>캘리브레이션 모드 진입 — 해당 단계부터 시작.</summary>
    bool CalibGoToStep(HandSide side, CalibrationStep step);

    /// <summary>캡처 구간 토글</summary>
    void CalibCapture(HandSide side, bool on);

    /// <summary>현재 안내 단계</summary>
    CalibrationStep CalibStep(HandSide side);

    /// <summary>현재 페이즈</summary>
    CalibPhase CalibPhase(HandSide side);

    /// <summary>재앵커 실패 사유</summary>
    CalibReason CalibReason(HandSide side);

    /// <summary>캡처된 샘플 수</summary>
    int CalibProgress(HandSide side);

    /// <summary>마지막 캡처로 현재 단계의 재앵커 계산 실행</summary>
    bool CalibReanchor(HandSide side);

    /// <summary>프로필 JSON 내보내기</summary>
    string GetCalibJson(HandSide side);

    /// <summary>프로필 JSON 적용</summary>
    bool LoadCalibJson(HandSide side, string json);

    /// <summary>
    /// 보정 데이터 적용 활성화 게이트.
    /// </summary>
    void SetCalibEnabled(HandSide side, bool enabled);
    /// <summary>
    /// Reads the gate set by SetCalibEnabled for that hand.
    /// </summary>
    bool IsCalibEnabled(HandSide side);
}
