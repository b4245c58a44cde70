/*
 * Phases of the calibration UI; Idle is the zero default and SessionDone is declared last.
 */
namespace Spine.MVVM.ViewModel;

public enum CalibUiPhase
{
    Idle, Ready, Capturing, Processing, Failed, StepDone, SessionDone
}
