namespace Spine.Service.HandVisualization;

/// <summary>
/// 글러브 포즈 시각화 관련 상수
/// </summary>
public static class HandConstants
{
    /// <summary>
    /// 센서가 붙는 본의 개수
    /// </summary>
    public const int SensorBoneCount = 17;

    /// <summary>
    /// 원본 센서 스트림의 슬롯 개수.
    /// </summary>
    public const int RawSensorSlotCount = 18;

    /// <summary>
    /// 원본 스트림에서 건너뛰는 슬롯 인덱스 (0-based, 번호 15번에 해당).
    /// </summary>
    public const int SkippedRawSlotIndex = 14;

    /// <summary>
    /// 쿼터니언 하나당 float 개수 (wxyz, 크기 4)
    /// </summary>
    public const int QuaternionFloatCount = 4;

    /// <summary>
    /// 원본 센서 스트림 float 개수 (18슬롯, 슬롯 14 포함).
    /// </summary>
    public const int RawSensorFloatCount = RawSensorSlotCount * QuaternionFloatCount;

    /// <summary>
    /// 전처리 SDK가 만들어주는 Filtered 스트림 float 개수 (17슬롯, 슬롯 14 제외).
    /// </summary>
    public const int FilteredSensorFloatCount = SensorBoneCount * QuaternionFloatCount;
}

/// <summary>
/// 좌표계 종류
/// </summary>
public enum HandCoordinateSystem
{
    /// <summary>
    /// 오른손 좌표계 (OpenGL/Silk.NET 기본)
    /// X: 오른쪽, Y: 상단, Z: 뷰어 쪽(화면 바깥)
    /// </summary>
    RightHanded,

    /// <summary>
    /// 왼손 좌표계 (Unity/DirectX 기본)
    /// X: 오른쪽, Y: 상단, Z: 스크린 안쪽
    /// </summary>
    LeftHanded
}

/// <summary>
/// 수신 쿼터니언의 성분 순서
/// </summary>
public enum QuatComponentOrder
{
    /// <summary>
    /// (w, x, y, z) 순서 — 스칼라가 앞에 옴.
    /// </summary>
    Wxyz,

    /// <summary>
    /// (x, y, z, w) 순서 — 스칼라가 뒤에 옴.
    /// </summary>
    Xyzw
}
