/*
 * Checks whether an HTTP endpoint can be reached by sending a HEAD request to a fixed health URL
 * through its own HttpClient.
 */
using System.Net.Http;

namespace Spine.Service.Communication.Http;

/// <summary>
/// Probes the health URL with a 3-second timeout.
/// </summary>
public class HttpConnectivityChecker : IConnectivityChecker, IDisposable
{
    private readonly HttpClient _httpClient;

    // SPINE_HEALTH_URL points the probe elsewhere (e.g. the account-server stand-in).
    private static readonly string HealthCheckUrl = Environment.GetEnvironmentVariable("SPINE_HEALTH_URL") ?? "https://health.example";

    public HttpConnectivityChecker()
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(3)
        };
    }

    public async Task<bool> IsInternetAvailableAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, HealthCheckUrl);
            using var response = await _httpClient.SendAsync(request);

            // Any status below 500 counts as reachable, so a 404 or 401 returns true because a
            // server replied. A 503, a timeout or a DNS failure returns false.
            return (int)response.StatusCode < 500;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
