namespace Spine.MVVM.Service.Communication.Http;

/// <summary>
/// 실제 인터넷 가능 여부를 HTTP 요청으로 확인하는 구현.
/// HTTP(S) 연결을 통해 서버에 접근할 수 있는지 테스트합니다.
/// </summary>
public class HttpConnectivityChecker : IConnectivityChecker, IDisposable
{
    private readonly HttpClient _httpClient;
    private const string HealthCheckUrl = "https://app-server.example";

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
            // Responses such as 404 or 401 still prove that the server can be reached; only 5xx
            // responses and exceptions count as unavailable.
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
