using System.Collections.Concurrent;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Spine.Common.Enums;
using Spine.MVVM.ViewModel;
using Spine.Service.Communication.Serial;
using Spine.Store;
using Stubs.Glove;
using Xunit;

namespace Spine.Tests;

/// <summary>
/// What the tests share: the running App's composition, waiting for a condition, and the left
/// card of the Device tab connected through its own command.
/// </summary>
public static class TestSupport
{
    public static IServiceProvider Services => ((App)Application.Current!).Services!;

    public static async Task Until(Func<bool> done, int ms = 8000)
    {
        for (int i = 0; i < ms / 20 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    public static async Task<DeviceViewModel> ConnectLeft()
    {
        var vm = Services.GetRequiredService<DeviceViewModel>();
        await Until(() => vm.IsLeftGloveConnected);
        vm.LeftGlove.ToggleConnectionCommand.Execute(null);
        await Until(() => vm.LeftGlove.DeviceCommStatus == GloveDeviceCommStatus.Connected);
        return vm;
    }
}

/// <summary>
/// Glove stand-ins on pseudo-terminals named in SPINE_EXTRA_PORTS, plugged in for one test;
/// unplugged, and gone from the store, at its end. Rx holds what the program wrote to them.
/// </summary>
public sealed class Gloves : IAsyncDisposable
{
    private readonly GlovePty[] _ptys;
    public readonly ConcurrentQueue<string> Rx = new();

    public Gloves(int count)
    {
        _ptys = Enumerable.Range(0, count).Select(_ => new GlovePty()).ToArray();
        foreach (var pty in _ptys) pty.Received += b => Rx.Enqueue(Convert.ToHexString(b));
        Environment.SetEnvironmentVariable(DesktopSerialPortEnumerator.ExtraPortsVariable,
            string.Join(';', _ptys.Select(p => p.PtyPath + "=AxisGlove")));
    }

    public GlovePty this[int i] => _ptys[i];

    public async ValueTask DisposeAsync()
    {
        foreach (var pty in _ptys) pty.Dispose();
        Environment.SetEnvironmentVariable(DesktopSerialPortEnumerator.ExtraPortsVariable, null);
        await TestSupport.Until(() => TestSupport.Services.GetRequiredService<GloveDeviceStore>().RecognizedDevices.Count == 0);
    }
}
