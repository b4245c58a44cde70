/*
 * Checks that the hand visualization's parts agree with one another. A CSV written by
 * CsvMotionExporter must read back through CsvMotionReader. A recording from a streaming left
 * glove must save one row per tick and play back under the view model's step, slider and close
 * commands. The skinned glTF hands must follow the hand library's world transforms bone by bone.
 * The recording test uses the shared Services and ConnectLeft, while the skinning test builds its
 * own container with App.BuildServices.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Platform;
using Spine.Common.Enums;
using Spine.MVVM.Model.HandVisualization;
using Spine.MVVM.Model.Recording;
using Spine.MVVM.View;
using Spine.MVVM.ViewModel;
using Spine.Service.HandSDK;
using Spine.Service.HandVisualization.Pose;
using Spine.Service.HandVisualization.Skinning;
using Spine.Service.Recording;
using Xunit;
using static Spine.Tests.TestSupport;

namespace Spine.Tests;

public class HandVisualizationTests
{
    [Fact]
    public void Csv_reads_back_what_the_exporter_wrote()
    {
        var path = Path.Combine(TestApp.DataHome, "roundtrip.csv");
        // Seventeen normalized quaternions, one per joint, each different because j goes into the
        // x component; for j = 0 that is (0, 1, -0.5, 2) divided by sqrt(5.25).
        var left = Enumerable.Range(0, 17).Select(j => Quaternion.Normalize(new Quaternion(j, 1, -0.5f, 2))).ToArray();
        // The frame at 0 ms carries only the left hand and the frame at 33 ms only the right, so
        // each frame has one hand missing.
        CsvMotionExporter.Export(path, [new RecordedFrame(0, left, null), new RecordedFrame(33, null, left)]);

        var frames = CsvMotionReader.Read(path);

        Assert.Equal([0L, 33L], frames.Select(f => f.TimestampMs));
        for (int j = 0; j < 17; j++)
        {
            // Compared as four-vectors within 1e-5 rather than exactly, because the values go
            // through text and may lose their last digits.
            Assert.True(Vector4.Distance(ToV(left[j]), ToV(frames[0].LeftQuats![j])) < 1e-5);
            Assert.Equal(Quaternion.Identity, frames[0].RightQuats![j]); // a missing hand reads as identity
        }
    }

    [AvaloniaFact]
    public async Task Recording_a_streaming_glove_saves_one_row_per_frame_and_plays_back_step_by_step()
    {
        // A glove stand-in on the left card, connected through the Device tab's own command.
        var sp = Services;
        await using var gloves = new Gloves(1);
        await ConnectLeft();

        var vm = sp.GetRequiredService<HandVisualizationViewModel>();
        var path = Path.Combine(TestApp.DataHome, "recording.csv");
        // Both pickers are replaced by delegates that return the same path, so the save and the
        // later load use one file without a dialog.
        vm.ShowSavePicker = (_, _, _) => Task.FromResult<string?>(path);
        vm.ShowOpenPicker = (_, _) => Task.FromResult<string?>(path);

        // Tick is driven by hand in this test: the first call must come before the connection and
        // CanStartRecording checks, and the test expects each tick while recording to add exactly
        // one row.
        vm.Tick();
        Assert.True(vm.IsLeftConnected && vm.CanStartRecording);
        vm.StartRecordingCommand.Execute(null);
        for (int i = 0; i < 3; i++) { await Task.Delay(100); vm.Tick(); }
        await vm.StopRecordingCommand.ExecuteAsync(null);

        var rows = File.ReadAllLines(path);
        // One header line plus one row for each of the three ticks.
        Assert.Equal(1 + 3, rows.Length);
        // Fields 1 to 68 are the 68 values after the first column, four per quaternion for 17
        // joints; the first and last rows must differ there.
        Assert.NotEqual(rows[1].Split(',')[1..69], rows[3].Split(',')[1..69]); // the fingers moved

        await vm.LoadRecordingCommand.ExecuteAsync(null);
        Assert.True(vm.IsPlaybackMode && !vm.IsIdleMode);
        Assert.Equal(3, vm.PlaybackFrameCount);
        vm.StepForwardCommand.Execute(null);
        Assert.Equal(1, vm.PlaybackIndex);
        // With three frames the last index is 2, so index 1 gives 1 / 2 = 0.5.
        Assert.Equal(0.5, vm.PlaybackProgress);
        vm.StepForwardCommand.Execute(null);
        vm.StepForwardCommand.Execute(null);
        // Three steps forward from 0 stop at 2, the last index, rather than running past the end.
        Assert.Equal(2, vm.PlaybackIndex);
        vm.StepBackwardCommand.Execute(null);
        Assert.Equal(1, vm.PlaybackIndex);
        // Dragging the view's slider thumb back to the start seeks there on release.
        var window = new Window { Width = 1280, Height = 800, Content = new HandVisualizationView { DataContext = vm } };
        window.Show();
        var slider = window.GetVisualDescendants().OfType<Slider>().Single(s => s.Name == "PlaybackSlider");
        var thumb = slider.GetVisualDescendants().OfType<Thumb>().Single();
        // The drag starts at the centre of the slider's thumb and ends at the slider's left edge,
        // both converted to window coordinates for the mouse events.
        var from = thumb.TranslatePoint(new Point(thumb.Bounds.Width / 2, thumb.Bounds.Height / 2), window)!.Value;
        var to = slider.TranslatePoint(new Point(0, slider.Bounds.Height / 2), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        // Only the release seeks, so the index is checked after MouseUp and must be back at the
        // first frame.
        Assert.Equal(0, vm.PlaybackIndex);
        window.Close();

        vm.ClosePlaybackCommand.Execute(null);
        Assert.True(vm.IsIdleMode);
    }

    [AvaloniaFact]
    public void Skinned_hands_carry_every_mapped_bone_and_follow_the_hand_library()
    {
        using var sp = App.BuildServices();
        var hand = sp.GetRequiredService<IHandSdkService>();
        foreach (var side in new[] { HandSide.Left, HandSide.Right })
        {
            // As HandGlControl loads the skinned mode, against the hand library's links.
            string name = side == HandSide.Left ? "left" : "right";
            // Feeds the library CalibrationTests.Fist for this side before its links and
            // transforms are read, so there is a pose away from bind to compare against.
            hand.ProcessAxis(CalibrationTests.Fist, side);
            var links = hand.OutputLinkNames(side);
            var defs = HandJointDef.FromOutputLinks(links);
            // Joint names map to glTF node indices, ignoring case, as HandJointDef derives them
            // from the library's output link names.
            var jointToNode = defs.ToDictionary(d => d.Name, d => d.NodeIndex, StringComparer.OrdinalIgnoreCase);
            using var stream = AssetLoader.Open(new Uri($"avares://Spine/Assets/HandVisualization/gltf/hand_{name}.glb"));
            var asset = SkinnedGltfAsset.LoadFromStream(stream);
            var skeleton = GltfSkeleton.FromAsset(asset);
            var retarget = GltfHandPose.BuildBaseRetargetMap(name);
            var pose = new GltfHandPose(asset, skeleton, retarget, jointToNode);

            // The library's world transforms are rearranged into node order for the skeleton,
            // using the same name-to-node map.
            var tracked = NativeWorldPose.ToNodeWorld(hand.WorldTransforms(side), links, jointToNode, defs.Length);
            var posed = skeleton.Evaluate(pose.ComputeLocalDeltas(tracked));
            var bind = skeleton.BindPoseWorld();
            // Each pair in the base retarget map names a glTF bone and the library link it must
            // copy.
            foreach (var (bone, link) in retarget)
            {
                int b = asset.BoneIndexByName[bone];
                var want = Quaternion.CreateFromRotationMatrix(tracked[jointToNode[link]]);
                // The absolute dot product is used because q and -q are the same rotation; a value
                // above 0.9999 means the rotations are practically equal.
                Assert.True(MathF.Abs(Quaternion.Dot(want, Quaternion.CreateFromRotationMatrix(posed[b]))) > 0.9999f, $"{bone} does not follow {link}");
                // Every mapped bone must also have moved away from its bind pose, not just
                // happened to match it.
                Assert.NotEqual(bind[b], posed[b]);
            }
        }
    }

    /// <summary>
    /// Turns a quaternion into a Vector4 so Vector4.Distance can measure its difference over all
    /// four components.
    /// </summary>
    private static Vector4 ToV(Quaternion q) => new(q.X, q.Y, q.Z, q.W);
}
