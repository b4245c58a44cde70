// Stand-in for an Axis glove on a USB serial port (CDC-ACM), as a Linux pseudo-terminal.
// It streams FF44/FF45 frame pairs at 50 Hz: FF 44 + 6 channels + battery + FE and
// FF 45 + 5 channels + FE, each channel four little-endian half floats w,x,y,z (fingers slowly
// bending about x). The battery byte drains from 100 % with the time it has streamed and the
// vibration it was asked for. Every byte block the program writes is printed as "RX <hex>".
// stdin commands: ok (clean data), nan (all channels NaN), dead (index channel all zero),
// blip (NaN for 0.2 s, then clean), quit; held poses for the calibration steps, back level:
// flat (no bend), fist (fingers 1.4 rad), pinch1..pinch4 (thumb 0.5 rad, finger N 0.7 rad),
// wave (back to the slow bending). A left glove (the first card) sends its fingers pinky first.
// Run: dotnet run --project stubs/Glove [right]   then start the program with the printed
//      SPINE_EXTRA_PORTS=/dev/pts/N=AxisGlove (a second glove: a second stand-in, entries joined by ';').
using System.Runtime.InteropServices;

namespace Stubs.Glove;

public enum GloveMode { Ok, NaN, Dead }

public sealed class GlovePty : IDisposable
{
    private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800, F_SETFL = 4, EAGAIN = 11;

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int fcntl(int fd, int cmd, int arg);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);

    private readonly int _master;
    private readonly int _slave;
    private readonly CancellationTokenSource _cts = new();
    private readonly DateTime _startUtc = DateTime.UtcNow;
    private int _vibrationSteps;
    private DateTime _blipUntilUtc;

    public string PtyPath { get; }
    public GloveMode Mode { get; set; } = GloveMode.Ok;
    public bool Left { get; init; } = true;
    /// <summary>Held bend about x in radians per sensor (THUMB..PINKY, BACK, THUMB..PINKY distal); null = the slow sine.</summary>
    public float[]? Pose { get; set; }
    public event Action<byte[]>? Received;

    /// <summary>100 % at start, one percent less per 20 s of streaming and per 50 vibration commands.</summary>
    public byte Battery => (byte)Math.Clamp(100 - (int)((DateTime.UtcNow - _startUtc).TotalSeconds / 20) - _vibrationSteps / 50, 1, 100);

    public GlovePty()
    {
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new IOException($"posix_openpt failed: errno {Marshal.GetLastWin32Error()}");
        PtyPath = Marshal.PtrToStringAnsi(ptsname(_master))!;
        // Held open in raw mode so the line discipline neither echoes nor translates bytes
        // before the program opens the port.
        _slave = open(PtyPath, O_RDWR | O_NOCTTY);
        var termios = new byte[256];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);
        // Frames are dropped, not queued without end, while nobody reads the port.
        fcntl(_master, F_SETFL, O_NONBLOCK);
        new Thread(StreamLoop) { IsBackground = true }.Start();
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    public void Blip() => _blipUntilUtc = DateTime.UtcNow.AddMilliseconds(200);

    /// <summary>The pose a stdin command holds (flat, fist, pinch1..pinch4), else null.</summary>
    public static float[]? HeldPose(string command) => command switch
    {
        "flat" => new float[11],
        "fist" => Bend(f => f > 0 ? 1.4f : 0),
        "pinch1" or "pinch2" or "pinch3" or "pinch4" => Bend(f => f == 0 ? 0.5f : f == command[5] - '0' ? 0.7f : 0),
        _ => null,
    };

    private static float[] Bend(Func<int, float> finger) => [.. Enumerable.Range(0, 11).Select(i => i == 5 ? 0 : finger(i % 6))];

    private void StreamLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            var t = (DateTime.UtcNow - _startUtc).TotalSeconds;
            var nan = Mode == GloveMode.NaN || DateTime.UtcNow < _blipUntilUtc;
            write(_master, Frame(0x44, 6, t, nan, Battery), 52);
            write(_master, Frame(0x45, 5, t, nan, null), 43);
            Thread.Sleep(20);
        }
    }

    private byte[] Frame(byte type, int channels, double t, bool nan, byte? battery)
    {
        var frame = new List<byte> { 0xFF, type };
        for (int ch = 0; ch < channels; ch++)
        {
            var angle = Pose?[(type == 0x45 ? 6 : 0) + (Left && ch < 5 ? 4 - ch : ch)] ?? 0.5 * Math.Sin(t + ch) + 0.5;
            float[] q = nan ? [float.NaN, float.NaN, float.NaN, float.NaN]
                : Mode == GloveMode.Dead && type == 0x44 && ch == 1 ? [0, 0, 0, 0]
                : [(float)Math.Cos(angle / 2), (float)Math.Sin(angle / 2), 0, 0];
            foreach (var v in q)
                frame.AddRange(BitConverter.GetBytes(BitConverter.HalfToUInt16Bits((Half)v)));
        }
        if (battery is { } b) frame.Add(b);
        frame.Add(0xFE);
        return [.. frame];
    }

    private void ReadLoop()
    {
        var buf = new byte[256];
        while (!_cts.IsCancellationRequested)
        {
            var n = (int)read(_master, buf, buf.Length);
            if (n <= 0)
            {
                Thread.Sleep(5);
                continue;
            }
            var bytes = buf[..n];
            if (bytes.Length == 7) _vibrationSteps += bytes.Skip(2).Count(x => x >> 4 != 0);
            Received?.Invoke(bytes);
        }
    }

    public void Dispose()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        Thread.Sleep(30);
        close(_slave);
        close(_master);
    }

    public static void Main(string[] args)
    {
        using var glove = new GlovePty { Left = !args.Contains("right") };
        glove.Received += bytes => Console.WriteLine("RX " + Convert.ToHexString(bytes));
        Console.WriteLine($"Glove stand-in on {glove.PtyPath}");
        Console.WriteLine($"SPINE_EXTRA_PORTS={glove.PtyPath}=AxisGlove");
        const string usage = "commands: ok, nan, dead, blip, flat, fist, pinch1..pinch4, wave, quit";
        Console.WriteLine($"{(glove.Left ? "left" : "right")} glove; {usage}");
        while (Console.ReadLine()?.Trim().ToLowerInvariant() is { } line && line != "quit")
        {
            switch (line)
            {
                case "ok": glove.Mode = GloveMode.Ok; break;
                case "nan": glove.Mode = GloveMode.NaN; break;
                case "dead": glove.Mode = GloveMode.Dead; break;
                case "blip": glove.Blip(); break;
                case "wave": glove.Pose = null; break;
                case var pose when HeldPose(pose) is { } held: glove.Pose = held; break;
                default: Console.WriteLine(usage); break;
            }
            Console.WriteLine($"mode {glove.Mode}, battery {glove.Battery}%");
        }
    }
}
