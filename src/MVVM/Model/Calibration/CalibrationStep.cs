/*
 * Calibration steps, declared from Idle through four pinch steps to Done; Idle is zero.
 */
namespace Spine.MVVM.Model.Calibration;

public enum CalibrationStep
{
    Idle, Flat, Fist, PinchIndex, PinchMiddle, PinchRing, PinchPinky, Done
}
