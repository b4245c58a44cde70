using Spine.Common.Enums;

namespace Spine.Service.HandSDK;

public partial class HandSdkService
{
    /// <summary>Solve one raw frame on the side's atlas or axis handle, mark that handle as the
    /// side's latest, and return its output link quaternions (wxyz per link). Empty when the
    /// handle is unavailable.</summary>
    private float[] Process(float[] rawData, HandSide side, bool axis)
    {
        lock (_updateLock)
        {
            var handle = _deviceModels[(int)side, axis ? 1 : 0];
            if (handle == null) return Array.Empty<float>();
            handle.Update(rawData);
            _lastUpdated[(int)side] = handle;
            return handle.Quaternions();
        }
    }
}
