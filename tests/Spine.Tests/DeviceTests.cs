/*
 * Exercises the device tab against the shared app services, with GlovePty pseudo-terminals sending
 * real serial traffic, and waits on state the UI can see rather than on fixed delays. It covers
 * detection and connection with the battery, the hand swap, ping bytes and the calibration switch,
 * escalation and recovery from NaN data, and unplugging. The last two tests check
 * SerialMessageParser framing and DeviceHealthMonitor thresholds directly.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.MVVM.View;
using Spine.MVVM.ViewModel;
using Spine.Service;
using Spine.Service.Communication.Serial;
using Spine.Service.Communication.Serial.Parsing;
using Spine.Service.Device;
using Spine.Service.Diagnostics;
using Spine.Service.HandSDK;
using Spine.Store;
using Stubs.Glove;
using Xunit;
using static Spine.Tests.TestSupport;

namespace Spine.Tests;

/// <summary>
/// The Device tab (J14-J16) as the program starts it (App's composition, its serial stack and
/// port watcher), with glove stand-ins on pseudo-terminals named in SPINE_EXTRA_PORTS.
/// </summary>
public class DeviceTests
{
    [AvaloniaFact]
    public async Task PluggedGlove_ShowsOnTheLeftCard_AndConnectsWithItsBattery()
    {
        await using var gloves = new Gloves(1);
        var vm = Services.GetRequiredService<DeviceViewModel>();
        var window = new Window { Content = new DeviceView { DataContext = vm } };
        window.Show();

        // The glove reaches the left card before ToggleConnectionCommand runs, and the right card
        // stays missing.
        await Until(() => vm.IsLeftGloveConnected);
        Assert.True(vm.IsRightGloveMissing);
        Assert.Equal(gloves[0].PtyPath, vm.LeftGlove.GloveDevice!.PortName);

        vm.LeftGlove.ToggleConnectionCommand.Execute(null);
        // The battery text comes from the glove's own Battery value and may appear in any
        // TextBlock of the window.
        var battery = $"{gloves[0].Battery}%";
        await Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == battery));
        Assert.Equal(GloveDeviceCommStatus.Connected, vm.LeftGlove.DeviceCommStatus);
    }

    [AvaloniaFact]
    public async Task Swap_ExchangesTheHands_OnlyWhileNoGloveIsConnected()
    {
        await using var gloves = new Gloves(2);
        var vm = Services.GetRequiredService<DeviceViewModel>();
        // The swap is awaited until both cards hold a glove and none is connected; connecting one
        // card then disables it.
        await Until(() => vm.IsLeftGloveConnected && vm.IsRightGloveConnected && vm.SwapHandsCommand.CanExecute(null));
        var (left, right) = (vm.LeftGlove.GloveDevice, vm.RightGlove.GloveDevice);

        vm.SwapHandsCommand.Execute(null);
        await Until(() => vm.LeftGlove.GloveDevice == right && vm.RightGlove.GloveDevice == left);

        vm.LeftGlove.ToggleConnectionCommand.Execute(null);
        await Until(() => !vm.SwapHandsCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Bell_SendsThePing_AndTheSwitchSetsTheCalibrationFlag()
    {
        await using var gloves = new Gloves(1);
        var vm = await ConnectLeft();

        // gloves.Rx is joined with spaces, so the two hex blocks must arrive in this order.
        await vm.LeftGlove.PingDeviceCommand.ExecuteAsync(null);
        // All fingers at 1, then all off; a left hand is sent pinky first.
        await Until(() => string.Join(" ", gloves.Rx).Contains("9008181818181F 9000000000000F"));

        var hand = Services.GetRequiredService<IHandSdkService>();
        // The two transmit switches exclude each other: Calibrated turns SDK calibration on and
        // Raw turns it off again.
        vm.LeftGlove.IsTransmitCalibrated = true;
        Assert.True(hand.IsCalibEnabled(HandSide.Left));
        vm.LeftGlove.IsTransmitRaw = true;
        Assert.False(hand.IsCalibEnabled(HandSide.Left));
    }

    [AvaloniaFact]
    public async Task NaNData_EndsInTheErrorState_WithAnAlertCard()
    {
        await using var gloves = new Gloves(1);
        var main = Services.GetRequiredService<MainViewModel>();
        var vm = await ConnectLeft();
        var alerts = main.DeviceAlerts.Count;

        gloves[0].Mode = GloveMode.NaN;
        // NaN data has to pass through the health monitor's escalation first, so this condition
        // gets a longer wait of 8000.
        await Until(() => vm.LeftGlove.DeviceCommStatus == GloveDeviceCommStatus.Error, 8000);
        Assert.True(main.DeviceAlerts.Count > alerts);
        // The health monitor asked for a MUX restart, then a restart, before the fault was confirmed.
        Assert.Contains("923F", gloves.Rx);
        Assert.Contains("9A2F", gloves.Rx);
        // The error state also closes the serial port.
        Assert.False(Services.GetRequiredService<ISerialPortManager>().IsOpen(gloves[0].PtyPath));
    }

    [AvaloniaFact]
    public async Task ShortNaNBurst_ReturnsToConnected()
    {
        await using var gloves = new Gloves(1);
        var vm = await ConnectLeft();
        // Every status the device reports is recorded, so the last recorded one can be checked
        // after recovery.
        var seen = new List<GloveDeviceCommStatus>();
        vm.LeftGlove.GloveDevice!.DeviceCommStatusChanged += seen.Add;

        // NaN until the card is told Connecting, then clean data: the callback reports the status
        // current when it runs on the UI thread, so a burst of fixed length can pass unseen.
        gloves[0].Mode = GloveMode.NaN;
        await Until(() => seen.Contains(GloveDeviceCommStatus.Connecting));
        gloves[0].Mode = GloveMode.Ok;
        // The card's commands follow the status it was told, not the device's field.
        await Until(() => seen[^1] == GloveDeviceCommStatus.Connected);
        Assert.Equal(GloveDeviceCommStatus.Connected, vm.LeftGlove.DeviceCommStatus);
        Assert.True(vm.LeftGlove.PingDeviceCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Unplugging_FreesTheCard_AndClosesThePort()
    {
        await using var gloves = new Gloves(1);
        var vm = await ConnectLeft();

        // Disposing the GlovePty closes both ends of the pseudo-terminal, as an unplug would.
        gloves[0].Dispose();
        await Until(() => vm.IsLeftGloveMissing && vm.LeftGlove.GloveDevice == null);
        Assert.False(Services.GetRequiredService<ISerialPortManager>().IsOpen(gloves[0].PtyPath));
    }

    [AvaloniaFact]
    public void Parser_CutsFramesFromSplitAndCorruptStreams()
    {
        var sp = Services;
        var store = new GloveDeviceStore(sp.GetRequiredService<IAppSettingsService>());
        store.RecognizedDevices = [.. new[] { ("p", DeviceKind.AxisGlove), ("a", DeviceKind.AtlasGlove) }.Select(d =>
            new GloveDevice(d.Item1, d.Item2, sp.GetRequiredService<ILogManager>(),
                sp.GetRequiredService<ISerialPortManager>(), sp.GetRequiredService<IGloveDeviceActionService>()))];
        var parser = new SerialMessageParser(store);
        var got = new List<ParsedMessage>();
        parser.MessageParsed += got.Add;

        // 2 header bytes, 48 payload bytes (6 channels of four half floats), battery 77 and FE
        // make 52 bytes, the length GlovePty writes.
        byte[] ff44 = [0xFF, 0x44, .. new byte[48], 77, 0xFE];
        // Ends in 00 instead of FE, so this frame has to be rejected.
        byte[] badFf45 = [0xFF, 0x45, .. new byte[40], 0x00];
        byte[] ff45 = [0xFF, 0x45, .. new byte[40], 0xFE];
        // Junk bytes and a stray FF 99 come before the frame, which is split after 10 bytes across
        // two reads.
        parser.AppendData("p", [0x12, 0xFF, 0x99, .. ff44[..10]]);
        parser.AppendData("p", [.. ff44[10..], .. badFf45, .. ff45]);

        // Only the two valid frames come out: the junk and the bad FF45 produce no message.
        Assert.Equal([FrameKind.AxisFF44, FrameKind.AxisFF45], got.Select(m => m.FrameKind));
        Assert.Equal(77, got[0].Battery);
        Assert.All(got, m => Assert.Equal("p", m.PortName));

        // Atlas: a full frame with FE in its payload, split across reads, then a short frame.
        got.Clear();
        // The data count of 48 (5 + FE + 42) expected below shows that the FE inside the payload
        // is kept as data, not taken as the frame's end.
        byte[] atlas = [0xFF, 0x10, .. new byte[5], 0xFE, .. new byte[42], 60, 0xFE];
        parser.AppendData("a", [.. atlas[..20]]);
        parser.AppendData("a", [.. atlas[20..], 0xFF, 0x11, 1, 2, 61, 0xFE, .. atlas]);
        // Take(2) ignores whatever the trailing third frame produces.
        Assert.Equal([(0x10, 48, 60), (0x11, 2, 61)], got.Take(2).Select(m => ((int)m.Command, m.Data!.Count, (int)m.Battery)));
    }

    [AvaloniaFact]
    public void HealthMonitor_EscalatesOncePerEpisode()
    {
        var monitor = new DeviceHealthMonitor(Services.GetRequiredService<ILogManager>());
        var events = new List<string>();
        monitor.GloveDeviceErrorFound += (p, n) => events.Add($"error {n}");
        monitor.MuxRestartRequested += p => events.Add("mux");
        monitor.RestartRequested += p => events.Add("restart");

        // 24 reports raise nothing, and Reset clears the count before the next run.
        for (int i = 0; i < 24; i++) monitor.ReportError("p");
        Assert.Empty(events);
        monitor.Reset("p");
        for (int i = 0; i < 250; i++) monitor.ReportError("p");
        // Of 250 reports only the 25th crosses the threshold: one error with count 25, then one
        // MUX restart and one restart, and no repeats.
        Assert.Equal(["error 25", "mux", "restart"], events);
    }
}
