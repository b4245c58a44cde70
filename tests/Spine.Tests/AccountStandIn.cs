using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Stubs.AccountServer;

namespace Spine.Tests;

/// <summary>
/// The account-server stand-in (stubs/AccountServer) run inside the test process. The program's
/// URL settings point at it before the App starts; Stop/Start take the server down and up.
/// </summary>
public static class AccountStandIn
{
    public static readonly int Port = FreePort();
    public static string BaseUrl => $"http://127.0.0.1:{Port}/";
    private static StubServer? _server;

    [ModuleInitializer]
    internal static void PointProgramAtStandIn()
    {
        Environment.SetEnvironmentVariable("SPINE_API_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("SPINE_HEALTH_URL", BaseUrl + "health");
        Environment.SetEnvironmentVariable("SPINE_NEWS_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("SPINE_RELEASE_NOTES_URL", BaseUrl + "api/download/notes");
        Start();
    }

    public static void Start() =>
        _server ??= new StubServer(Port, Path.Combine(AppContext.BaseDirectory, "data"), TimeSpan.FromMinutes(15));

    public static void Stop()
    {
        _server?.Dispose();
        _server = null;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
