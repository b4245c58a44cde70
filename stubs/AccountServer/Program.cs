// Stand-in for the account server the program talks to (its API base: sign-in, token refresh,
// heartbeat, profile, logout, SSO ticket, licences and offline lease), for its connectivity probe
// (HEAD), its newsletter site (news list and thumbnails) and its release-notes endpoint.
// Plain HTTP on 127.0.0.1 only. Accounts, news and notes come from the files in data/.
// Licence requests always refuse: the licence list is empty, the lease public key, the lease
// and the active seat are refused.
// Run: dotnet run --project stubs/AccountServer -- [port]   (or SPINE_STUB_PORT; default 5080)
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.AccountServer;

public sealed class StubServer : IDisposable
{
    private sealed class Session
    {
        public required JsonObject Account { get; init; }
        public required string AccessToken { get; set; }
        public required string RefreshToken { get; set; }
        public DateTime AccessExpiresUtc { get; set; }
    }

    private readonly HttpListener _listener = new();
    private readonly string _dataDir;
    private readonly TimeSpan _tokenLifetime;
    private readonly List<Session> _sessions = new();
    // The newest session of each user; heartbeats of older ones answer "session_replaced".
    private readonly Dictionary<int, Session> _currentByUser = new();

    public string BaseUrl { get; }

    public StubServer(int port, string dataDir, TimeSpan tokenLifetime)
    {
        _dataDir = dataDir;
        _tokenLifetime = tokenLifetime;
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("SPINE_STUB_PORT") ?? "5080");
        var ttl = int.Parse(Environment.GetEnvironmentVariable("SPINE_STUB_TOKEN_TTL") ?? "900");
        using var server = new StubServer(port, Path.Combine(AppContext.BaseDirectory, "data"), TimeSpan.FromSeconds(ttl));
        Console.WriteLine($"Account server stand-in listening on {server.BaseUrl}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (Exception) { return; }

            try
            {
                var (status, body) = Route(ctx.Request);
                ctx.Response.StatusCode = status;
                if (body is byte[] bytes)
                {
                    ctx.Response.ContentType = "image/png";
                    ctx.Response.OutputStream.Write(bytes);
                }
                else if (body != null)
                {
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
                }
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                ctx.Response.Abort();
            }
        }
    }

    private (int, object?) Route(HttpListenerRequest req)
    {
        var path = req.Url!.AbsolutePath.Trim('/');
        Console.WriteLine($"{req.HttpMethod} /{path}");
        if (req.HttpMethod == "HEAD")
            return (200, null);

        switch ($"{req.HttpMethod} {path}")
        {
            case "POST api/auth/login": return Login(ReadJson(req));
            case "POST api/auth/refresh": return Refresh(ReadJson(req));
            case "GET api/auth/lease/public-key": return Error(404, "not_found", "Offline leases are not issued.");
            case "GET api/news": return (200, News($"http://{req.Url.Authority}/"));
            case "GET api/download/notes": return ReleaseNotes(req.QueryString["version"], req.QueryString["lang"]);
        }

        if (req.HttpMethod == "GET" && path.StartsWith("news/") && !path.Contains(".."))
        {
            var file = Path.Combine(_dataDir, path);
            return File.Exists(file) ? (200, File.ReadAllBytes(file)) : Error(404, "not_found", "No such image.");
        }

        var token = req.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ") ? auth[7..] : null;
        var session = _sessions.FirstOrDefault(s => s.AccessToken == token && s.AccessExpiresUtc > DateTime.UtcNow);
        if (session == null)
            return Error(401, "invalid_token", "Missing, unknown or expired access token.");

        var replaced = _currentByUser[(int)session.Account["user_id"]!] != session;
        if (path == "api/auth/heartbeat" && req.HttpMethod == "GET")
        {
            return (200, new
            {
                status = replaced ? "session_replaced" : "active",
                message = replaced ? "Signed in elsewhere." : "ok",
                privacy_agreed = (bool?)session.Account["privacy_agreed"] ?? false,
            });
        }
        if (replaced)
            return Error(401, "session_expired", "The session was replaced by a newer sign-in.");

        switch ($"{req.HttpMethod} {path}")
        {
            case "GET api/user/profile":
                var data = (JsonObject)session.Account.DeepClone();
                data.Remove("password");
                data.Remove("privacy_agreed");
                return (200, new { success = true, message = "ok", data });
            case "POST api/auth/logout":
                _sessions.Remove(session);
                return (200, new { success = true, message = "Logged out." });
            case "POST api/auth/sso-ticket":
                return (200, new { success = true, message = "ok", ticket = NewToken(), expires_in_seconds = 60 });
            case "GET api/user/licenses":
                return (200, new { success = true, message = "ok", licenses = Array.Empty<object>() });
            case "POST api/user/lease":
            case "GET api/user/active-seat":
                return Error(403, "no_active_seat", "No active seat for this user.");
        }
        return Error(404, "not_found", "Unknown endpoint.");
    }

    private (int, object?) Login(JsonNode? body)
    {
        var email = (string?)body?["email"];
        var password = (string?)body?["password"];
        var account = LoadArray("accounts.json").OfType<JsonObject>().FirstOrDefault(a =>
            string.Equals((string?)a["email"], email, StringComparison.OrdinalIgnoreCase));
        if (account == null || (string?)account["password"] != password)
            return Error(401, "invalid_credentials", "Invalid email or password.");

        var session = new Session { Account = account, AccessToken = NewToken(), RefreshToken = NewToken(), AccessExpiresUtc = DateTime.UtcNow + _tokenLifetime };
        _sessions.Add(session);
        _currentByUser[(int)account["user_id"]!] = session;
        return (200, new
        {
            success = true,
            message = "Signed in.",
            access_token = session.AccessToken,
            refresh_token = session.RefreshToken,
            token_type = "bearer",
            user_id = (int)account["user_id"]!,
            is_org_admin = (bool?)account["is_org_admin"] ?? false,
            org_name = (string?)account["org_name"],
        });
    }

    private (int, object?) Refresh(JsonNode? body)
    {
        var refreshToken = (string?)body?["refresh_token"];
        var session = _sessions.FirstOrDefault(s => s.RefreshToken == refreshToken);
        if (session == null || _currentByUser[(int)session.Account["user_id"]!] != session)
            return Error(401, "session_expired", "The refresh token is not valid.");

        // Both tokens rotate; the old refresh token is no longer accepted.
        session.AccessToken = NewToken();
        session.RefreshToken = NewToken();
        session.AccessExpiresUtc = DateTime.UtcNow + _tokenLifetime;
        var tokens = new { access_token = session.AccessToken, refresh_token = session.RefreshToken, token_type = "bearer" };
        // The same tokens flat and under "data": both shapes are read by the client.
        return (200, new { success = true, message = "Refreshed.", tokens.access_token, tokens.refresh_token, tokens.token_type, data = tokens });
    }

    private JsonArray News(string baseUrl)
    {
        var items = LoadArray("news.json");
        foreach (var item in items.OfType<JsonObject>())
            item["thumbnail"] = baseUrl + "news/" + (string?)item["thumbnail"];
        return items;
    }

    private (int, object?) ReleaseNotes(string? version, string? lang)
    {
        var notes = JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDir, "release-notes.json")));
        var text = (string?)notes?[version ?? ""]?[lang ?? ""];
        return text == null ? Error(404, "not_found", "No notes for this version.") : (200, new { notes = text });
    }

    private JsonArray LoadArray(string file) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDir, file)))!.AsArray();

    private static JsonNode? ReadJson(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        try { return JsonNode.Parse(reader.ReadToEnd()); }
        catch (JsonException) { return null; }
    }

    private static (int, object?) Error(int status, string code, string message) =>
        (status, new { success = false, error_code = code, message });

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
}
