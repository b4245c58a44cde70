/*
 * Stores calibration data per hand, keyed by HandSide; path lookup and the existence check are
 * synchronous, while save and load return an async bool.
 */
using System.Threading.Tasks;
using Spine.Common.Enums;

namespace Spine.Service.Calibration;

public interface ICalibrationJsonService
{
    string GetCalibPath(HandSide side);
    Task<bool> SaveAsync(HandSide side);
    Task<bool> LoadAsync(HandSide side);
    bool Exists(HandSide side);
}
