using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Spine.MVVM.View;
using Spine.MVVM.ViewModel;
using Xunit;
using static Spine.Tests.TestSupport;

namespace Spine.Tests;

/// <summary>
/// The feedback panel (J17) and the OSC output (J18) as the program joins them, with the glove
/// stand-in on a pseudo-terminal as the left hand.
/// </summary>
public class FeedbackOscTests
{
    // The program's own start (App) points its OSC output here.
    private static readonly UdpClient Listener = new(new IPEndPoint(IPAddress.Loopback, 0));
    private static IPEndPoint? Any;

    [ModuleInitializer]
    internal static void PointOscHere() => Environment.SetEnvironmentVariable("SPINE_OSC_TARGET",
        $"127.0.0.1:{((IPEndPoint)Listener.Client.LocalEndPoint!).Port}");

    [AvaloniaFact]
    public async Task StrongThumbPlay_SendsItsHapticBytes_AndEscStopsAllFingers()
    {
        await using var gloves = new Gloves(1);
        var vm = await ConnectLeft();
        var window = new Window { Content = new DeviceView { DataContext = vm } };
        window.Show();

        vm.LeftGlove.FeedbackDeviceCommand.Execute(null);
        Assert.True(vm.IsFeedbackVisible);
        Dispatcher.UIThread.RunJobs();
        var panel = window.GetVisualDescendants().OfType<GloveDeviceFeedbackControl>().Single();
        panel.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex = 3;
        panel.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("FeedbackPlay")).Command!.Execute(null);

        // Left hand: pinky first, so the thumb's 3 sits in the last byte.
        await Until(() => gloves.Rx.Contains("9000000000023F"));
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);

        await Until(() => gloves.Rx.SkipWhile(p => p != "9000000000023F").Contains("9000000000000F"));
        Assert.True(vm.IsDeviceListVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task StreamingGlove_SendsOscWristMessages_ThatFollowItsData()
    {
        await using var gloves = new Gloves(1);
        await ConnectLeft();
        var first = await ReceiveWrist(Listener);
        await Task.Delay(300);
        var later = await ReceiveWrist(Listener);

        // The stand-in bends its back sensor about x: w, x, 0, 0 of unit length, changing in time.
        Assert.Equal(1, first[0] * first[0] + first[1] * first[1], 2);
        Assert.Equal([0f, 0f], first[2..]);
        Assert.NotEqual(first[1], later[1]);
    }

    private static async Task<float[]> ReceiveWrist(UdpClient listener)
    {
        // Only datagrams sent from now on count.
        while (listener.Available > 0) listener.Receive(ref Any);
        using var cts = new CancellationTokenSource(5000);
        while (true)
        {
            var packet = (await listener.ReceiveAsync(cts.Token)).Buffer;
            if (!Encoding.ASCII.GetString(packet).StartsWith("/spine/left/wrist\0")) continue;
            // "/spine/left/wrist" pads to 20 bytes, ",ffff" to 8, then four big-endian floats.
            Assert.Equal(",ffff\0\0\0", Encoding.ASCII.GetString(packet, 20, 8));
            Assert.Equal(44, packet.Length);
            return [.. Enumerable.Range(0, 4).Select(i => BinaryPrimitives.ReadSingleBigEndian(packet.AsSpan(28 + i * 4)))];
        }
    }
}
