/*
 * Drives the calibration wizard's view model through a fresh provider from App.BuildServices,
 * feeding hand-built sensor frames straight into the hand SDK with ProcessAxis instead of a serial
 * port; only the live test sends GlovePty held poses through the shared app services. Pose builds
 * 44-float quaternion frames, and Capture starts a step and pushes 100 frames in two halves. The
 * tests cover a failing step and its retry, stepping back, saving the left hand's JSON, loading it
 * again on the next connect, and key handling and closing in CalibrationWindow.
 */
using System.Numerics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Labs.Gif;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Spine.Common.Enums;
using Spine.MVVM.Model.Calibration;
using Spine.MVVM.Model.Glove;
using Spine.MVVM.View;
using Spine.MVVM.ViewModel;
using Spine.Service.Calibration;
using Spine.Service.Communication.Serial;
using Spine.Service.Device;
using Spine.Service.Diagnostics;
using Spine.Service.HandSDK;
using Spine.Store;
using Stubs.Glove;
using Xunit;
using static Spine.Tests.TestSupport;

namespace Spine.Tests;

/// <summary>
/// The calibration wizard (J19) through the program's composition and the aga_hand stand-in
/// (stubs/aga_hand), with an axis glove registered as the left hand.
/// </summary>
public class CalibrationTests
{
    /// <summary>Axis sensor frame (THUMB..PINKY, BACK, THUMB..PINKY distal): each finger bent about X by
    /// (proximal, distal) degrees on top of a per-sensor mounting offset; the back stays level.</summary>
    private static float[] Pose(params (float Prox, float Dist)[] fingers)
    {
        // Eleven sensors times four quaternion components (w, x, y, z) give 44 floats.
        var raw = new float[44];
        for (int i = 0; i < 11; i++)
        {
            // Index 5 is the back sensor and stays at 0 degrees; 0-4 take each finger's proximal
            // angle and 6-10 the same finger's distal angle, so i = 7 reads fingers[1].Dist. Fewer
            // than five tuples makes this indexing throw.
            float deg = i == 5 ? 0 : i < 5 ? fingers[i].Prox : fingers[i - 6].Dist;
            // The X bend is combined with a Z rotation of 0.1 rad per sensor index (sensor 3 gets
            // 0.3 rad), so every sensor except 0 carries its own mounting offset, even at 0
            // degrees of bend.
            var q = Quaternion.CreateFromAxisAngle(Vector3.UnitX, deg * MathF.PI / 180)
                    * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.1f * i);
            (raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]) = (q.W, q.X, q.Y, q.Z);
        }
        return raw;
    }

    /// <summary>
    /// Default tuples set every angle to zero, which leaves only the mounting offsets.
    /// </summary>
    private static readonly float[] Flat = Pose(new (float, float)[5]);
    /// <summary>
    /// Thumb bent (30, 40) degrees and the other four fingers (70, 100).
    /// </summary>
    internal static readonly float[] Fist = Pose((30, 40), (70, 100), (70, 100), (70, 100), (70, 100));

    /// <summary>
    /// finger counts in THUMB..PINKY order, so 1 to 4 run from the index finger to the pinky;
    /// passing 0 would overwrite the thumb's (20, 30) with (30, 45).
    /// </summary>
    private static float[] Pinch(int finger)
    {
        var f = new (float, float)[5];
        f[0] = (20, 30);
        f[finger] = (30, 45);
        return Pose(f);
    }

    /// <summary>
    /// The GloveDevice uses a port path that is never opened and becomes the store's only
    /// recognized device; the out parameter lets a test connect it later, and the caller disposes
    /// the provider.
    /// </summary>
    private static ServiceProvider Compose(out GloveDevice glove)
    {
        var sp = App.BuildServices();
        glove = new GloveDevice("/dev/spine-test-calib", DeviceKind.AxisGlove, sp.GetRequiredService<ILogManager>(),
            sp.GetRequiredService<ISerialPortManager>(), sp.GetRequiredService<IGloveDeviceActionService>());
        sp.GetRequiredService<GloveDeviceStore>().RecognizedDevices = [glove];
        return sp;
    }

    /// <summary>Space, then the glove's frames; progress is shown halfway.</summary>
    private static async Task Capture(CalibrationViewModel vm, IHandSdkService hand, float[] pose)
    {
        // StartCaptureCommand switches the phase to Capturing synchronously, so it is asserted
        // before any frames are sent.
        vm.StartCaptureCommand.Execute(null);
        Assert.Equal(CalibUiPhase.Capturing, vm.UiPhase);
        for (int i = 0; i < 50; i++) hand.ProcessAxis(pose, HandSide.Left);
        await Until(() => vm.ProgressCountText == "50%");
        for (int i = 0; i < 50; i++) hand.ProcessAxis(pose, HandSide.Left);
        // Every phase that ends a capture is awaited, so a failing step returns here too and the
        // caller asserts which phase it reached.
        await Until(() => vm.UiPhase is CalibUiPhase.StepDone or CalibUiPhase.Failed or CalibUiPhase.SessionDone);
    }

    [AvaloniaFact]
    public async Task Wizard_CapturesEachStep_WithRetryAndPrevious_ThenSavesAndCloses()
    {
        using var sp = Compose(out _);
        var vm = sp.GetRequiredService<CalibrationViewModel>();
        var hand = sp.GetRequiredService<IHandSdkService>();
        bool closed = false;
        vm.RequestClose += () => closed = true;

        // Start leaves the wizard idle; only the first Next enters the Flat step in Ready.
        vm.Start(HandSide.Left);
        Assert.True(vm.IsIdle);
        await vm.NextCommand.ExecuteAsync(null);
        Assert.Equal((CalibrationStep.Flat, CalibUiPhase.Ready), (vm.CurrentStep, vm.UiPhase));
        await Capture(vm, hand, Flat);
        Assert.Equal(CalibUiPhase.StepDone, vm.UiPhase);

        // A flat hand is no fist: the step fails with its reason and Retry captures it again.
        await vm.NextCommand.ExecuteAsync(null);
        // Flat frames at the Fist step fail with FistNotCurled; capturing again straight from
        // Failed is the retry.
        await Capture(vm, hand, Flat);
        Assert.Equal((CalibUiPhase.Failed, CalibReason.FistNotCurled), (vm.UiPhase, vm.Reason));
        await Capture(vm, hand, Fist);
        Assert.Equal(CalibUiPhase.StepDone, vm.UiPhase);

        await vm.NextCommand.ExecuteAsync(null);
        Assert.Equal(CalibrationStep.PinchIndex, vm.CurrentStep);
        // Previous goes back to Fist in Ready, so Fist must be captured again before the loop's
        // Next reaches the pinch steps.
        vm.PreviousCommand.Execute(null);
        Assert.Equal((CalibrationStep.Fist, CalibUiPhase.Ready), (vm.CurrentStep, vm.UiPhase));
        await Capture(vm, hand, Fist);

        for (int finger = 1; finger <= 4; finger++)
        {
            await vm.NextCommand.ExecuteAsync(null);
            await Capture(vm, hand, Pinch(finger));
        }
        Assert.True(vm.IsDone);

        // Next in the done state saves and raises RequestClose; the file must match the SDK's JSON
        // character for character.
        await vm.NextCommand.ExecuteAsync(null); // Save and close
        Assert.True(closed);
        var saved = File.ReadAllText(sp.GetRequiredService<ICalibrationJsonService>().GetCalibPath(HandSide.Left));
        Assert.Equal(hand.GetCalibJson(HandSide.Left), saved);
        vm.Stop();
    }

    [AvaloniaFact]
    public async Task SavedCalibration_IsLoadedOnNextConnect_AndApplied()
    {
        string saved;
        // Only the Flat step is captured before SaveAsync; disposing this provider first makes the
        // second one start uncalibrated.
        using (var first = Compose(out _))
        {
            var vm = first.GetRequiredService<CalibrationViewModel>();
            vm.Start(HandSide.Left);
            await vm.NextCommand.ExecuteAsync(null);
            await Capture(vm, first.GetRequiredService<IHandSdkService>(), Flat);
            vm.Stop();
            Assert.True(await first.GetRequiredService<ICalibrationJsonService>().SaveAsync(HandSide.Left));
            saved = first.GetRequiredService<IHandSdkService>().GetCalibJson(HandSide.Left);
        }

        using var sp = Compose(out var glove);
        var hand = sp.GetRequiredService<IHandSdkService>();
        // Uncalibrated, the mounting offsets show up as finger rotations.
        Assert.Contains(hand.ProcessAxis(Flat, HandSide.Left).Chunk(4), q => q[0] < 0.999f);

        // The card is given the composed glove and initialized as the left hand; toggling the
        // connection is what loads the saved file, awaited as an exact JSON match.
        var card = sp.GetRequiredService<GloveDeviceViewModel>();
        card.GloveDevice = glove;
        card.Initialize(HandSide.Left);
        card.ToggleConnectionCommand.Execute(null);
        await Until(() => hand.GetCalibJson(HandSide.Left) == saved);
        // Calibrated, the flat pose is the rest pose: every link rotation is identity.
        Assert.All(hand.ProcessAxis(Flat, HandSide.Left).Chunk(4), q => Assert.True(q[0] > 0.9999f));
    }

    /// <summary>Live: the glove stand-in's held poses, through the running app's serial stack, pass every step.</summary>
    [AvaloniaFact]
    public async Task LiveGlove_HeldPoses_PassEveryStep_ThenSaves()
    {
        // The shared app services are used instead of Compose, so frames travel from GlovePty
        // through the serial stack; deleting the file first makes the final read see this run's
        // save.
        var sp = Services;
        await using var gloves = new Gloves(1);
        await ConnectLeft();

        var vm = sp.GetRequiredService<CalibrationViewModel>();
        var path = sp.GetRequiredService<ICalibrationJsonService>().GetCalibPath(HandSide.Left);
        File.Delete(path);
        vm.Start(HandSide.Left);
        foreach (var pose in new[] { "flat", "fist", "pinch1", "pinch2", "pinch3", "pinch4" })
        {
            await vm.NextCommand.ExecuteAsync(null);
            // HeldPose bends about x in radians with no mounting offsets, so the same poses must
            // still pass every step.
            gloves[0].Pose = GlovePty.HeldPose(pose);
            await Task.Delay(200); // frames of the last pose still on their way
            vm.StartCaptureCommand.Execute(null);
            await Until(() => vm.UiPhase is CalibUiPhase.StepDone or CalibUiPhase.Failed or CalibUiPhase.SessionDone);
            // The message names the pose and the reason of a failed step.
            Assert.True(vm.UiPhase != CalibUiPhase.Failed, $"{pose}: {vm.Reason}");
        }
        Assert.True(vm.IsDone);
        await vm.NextCommand.ExecuteAsync(null); // Save and close
        // Only checks that the saved file holds the pinch_pinky key, not its values.
        Assert.Contains("\"pinch_pinky\"", File.ReadAllText(path));
        vm.Stop();
    }

    [AvaloniaFact]
    public void Window_Shows_KeysDriveTheWizard_ClosingStopsCapture()
    {
        using var sp = Compose(out _);
        var vm = sp.GetRequiredService<CalibrationViewModel>();
        var hand = sp.GetRequiredService<IHandSdkService>();
        vm.Start(HandSide.Left);
        var win = new CalibrationWindow { DataContext = vm };
        win.Show();
        // RunJobs runs the queued UI work, so the Shown class and the view's controls exist before
        // they are looked up.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Shown", win.FindControl<Border>("PopupRoot")!.Classes);

        // Enter acts as Next and Space starts the capture; the capture is checked on the hand
        // SDK's phase, not only the view model's.
        win.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal(CalibUiPhase.Ready, vm.UiPhase);
        Dispatcher.UIThread.RunJobs();
        var view = win.FindDescendantOfType<CalibrationView>()!;
        Assert.NotNull(view.FindDescendantOfType<GifImage>()); // the Flat demo asset loaded
        Assert.False(view.FindControl<TextBlock>("DemoMissingText")!.IsVisible);
        win.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
        Assert.Equal(CalibPhase.Capturing, hand.CalibPhase(HandSide.Left));

        // Closing the window mid-capture returns the SDK phase to Ready.
        win.Close();
        Assert.Equal(CalibPhase.Ready, hand.CalibPhase(HandSide.Left));
    }
}
