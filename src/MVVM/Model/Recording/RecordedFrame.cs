using System.Numerics;

namespace Spine.MVVM.Model.Recording;

/// <summary>
/// One recorded frame: milliseconds since the recording started and each hand's joint rotations
/// (null when that hand was not connected).
/// </summary>
public sealed record RecordedFrame(long TimestampMs, Quaternion[]? LeftQuats, Quaternion[]? RightQuats);
