/*
 * Resolves the target once in Initialize, opens a UDP socket and registers itself with the message
 * sender, which then routes each SendMessage call to Send. Send looks up the OSC address for the
 * message type, encodes the arguments with Encode and sends one datagram. For the two hand
 * quaternion types, a successful send also raises HandQuatReceived with the same values. Before
 * Initialize or after Shutdown, every send returns false.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Spine.Common.Enums;
using Spine.Service.Diagnostics;

namespace Spine.Service.Communication.Osc;

/// <summary>
/// Sends OSC 1.0 messages over UDP to the receiver named by SPINE_OSC_TARGET ("host:port",
/// default 127.0.0.1:9000), one address per message type.
/// </summary>
public class OscManager : IOscManager
{
    public const string DefaultTarget = "127.0.0.1:9000";

    /// <summary>
    /// Message types missing from this map are not sent; Send returns false for them.
    /// </summary>
    private static readonly Dictionary<ushort, string> Addresses = new()
    {
        [1] = "/spine/left/hand",
        [2] = "/spine/right/hand",
        [OscJointRoute.WristLeft] = "/spine/left/wrist",
        [OscJointRoute.WristRight] = "/spine/right/wrist",
        [OscJointRoute.JointAnglesLeft] = "/spine/left/joints",
        [OscJointRoute.JointAnglesRight] = "/spine/right/joints",
    };

    private readonly IOscMessageSender _oscMessageSender;
    private readonly ILogManager _logManager;
    private UdpClient? _udpClient;
    private IPEndPoint? _target;

    public event Action<HandSide, float[]>? HandQuatReceived;

    public OscManager(IOscMessageSender oscMessageSender, ILogManager logManager)
    {
        _oscMessageSender = oscMessageSender;
        _logManager = logManager;
    }

    public void Initialize()
    {
        var target = Environment.GetEnvironmentVariable("SPINE_OSC_TARGET") ?? DefaultTarget;
        int colon = target.LastIndexOf(':');
        var address = Dns.GetHostAddresses(target[..colon])[0];
        _target = new IPEndPoint(address, int.Parse(target[(colon + 1)..]));
        // The socket uses the family of the first resolved address, so an IPv6 host gets an IPv6
        // socket.
        _udpClient = new UdpClient(address.AddressFamily);
        _oscMessageSender.Register(this);
        _logManager.AddLog($"OSC output to {_target}", LogSource.Osc, LogLevel.Info);
    }

    public void Shutdown()
    {
        _udpClient?.Dispose();
        _udpClient = null;
    }

    /// <summary>
    /// Called through IOscMessageSender; false when not initialised, the type has no address or
    /// the socket refuses the datagram.
    /// </summary>
    internal bool Send(ushort messageType, object[] args)
    {
        // Reads the field once so a Shutdown in between cannot null it during this call; a socket
        // disposed meanwhile is caught below.
        var udp = _udpClient;
        if (udp is null || !Addresses.TryGetValue(messageType, out var address)) return false;

        var packet = Encode(address, args);
        try
        {
            udp.Send(packet, packet.Length, _target);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            return false;
        }

        if (messageType is 1 or 2)
        {
            // Raised only after a successful send; for types 1 and 2 every argument must be a
            // float, or Cast throws.
            HandQuatReceived?.Invoke(messageType == 1 ? HandSide.Left : HandSide.Right, args.Cast<float>().ToArray());
        }
        return true;
    }

    /// <summary>
    /// OSC 1.0: NUL-padded address, ",..." type tags, big-endian float32 / int32, padded strings.
    /// </summary>
    public static byte[] Encode(string address, object[] args)
    {
        var tags = new StringBuilder(",");
        var body = new List<byte>();
        Span<byte> word = stackalloc byte[4];
        foreach (var arg in args)
        {
            switch (arg)
            {
                case float f:
                    tags.Append('f');
                    BinaryPrimitives.WriteSingleBigEndian(word, f);
                    body.AddRange(word.ToArray());
                    break;
                case int i:
                    tags.Append('i');
                    BinaryPrimitives.WriteInt32BigEndian(word, i);
                    body.AddRange(word.ToArray());
                    break;
                case string s:
                    tags.Append('s');
                    body.AddRange(PaddedString(s));
                    break;
                default:
                    throw new ArgumentException($"Unsupported OSC argument {arg?.GetType().Name}");
            }
        }

        // Example: /spine/left/wrist with four floats takes 20 address bytes, 8 for ",ffff" and 16
        // of data, 44 in all.
        return [.. PaddedString(address), .. PaddedString(tags.ToString()), .. body];
    }

    private static byte[] PaddedString(string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        // Always adds at least one NUL and rounds up to a multiple of four: 3 bytes become 4, and
        // 4 bytes become 8.
        var padded = new byte[(bytes.Length / 4 + 1) * 4];
        bytes.CopyTo(padded, 0);
        return padded;
    }
}
