using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace Spine.Service.Communication.Http
{
    /// <summary>
    /// Retrieves launcher newsletter items over HTTP and decodes remote images into memory.
    /// Holds a long-lived <see cref="HttpClient"/> to reuse sockets.
    /// </summary>
    public class NewsletterService : INewsletterService, IDisposable
    {
        // SPINE_NEWS_BASE_URL points the news list elsewhere (e.g. the account-server stand-in).
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("SPINE_NEWS_BASE_URL") ?? "https://www.vendor.example";
        private const string NewsPath = "/api/news";

        private readonly HttpClient _httpClient;
        private readonly SemaphoreSlim _itemsLock = new(1, 1);
        private readonly ConcurrentDictionary<string, Bitmap> _thumbnailCache = new();
        private IReadOnlyList<NewsletterItemDto>? _cachedItems;

        public NewsletterService()
        {
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        public async Task<IReadOnlyList<NewsletterItemDto>> GetItemsAsync(
            bool forceRefresh = false,
            CancellationToken cancellationToken = default)
        {
            // Fast path without the lock; a caller may see the cached list while another call is
            // refreshing it under the lock.
            if (!forceRefresh && _cachedItems is not null)
                return _cachedItems;

            await _itemsLock.WaitAsync(cancellationToken);
            try
            {
                // Re-check after acquiring the lock so callers that queued behind a fetch reuse
                // its result instead of fetching again.
                if (!forceRefresh && _cachedItems is not null)
                    return _cachedItems;

                using var response = await _httpClient.GetAsync(NewsPath, cancellationToken);
                response.EnsureSuccessStatusCode();

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                var items = await JsonSerializer.DeserializeAsync<List<NewsletterItemDto>>(
                    stream,
                    cancellationToken: cancellationToken);

                // Items without a title or link are dropped. PublishedAt is compared as text with
                // ordinal order, so newest-first only holds when dates share one sortable format.
                _cachedItems = (items ?? new List<NewsletterItemDto>())
                    .Where(item => item.Title is not null && !string.IsNullOrWhiteSpace(item.Href))
                    .OrderByDescending(item => item.PublishedAt, StringComparer.Ordinal)
                    .ToList();

                return _cachedItems;
            }
            catch (Exception ex) when (ex is not OperationCanceledException && _cachedItems is not null)
            {
                // 새로고침 실패해도 이전 캐시가 있으면 그대로 사용
                return _cachedItems;
            }
            finally
            {
                _itemsLock.Release();
            }
        }

        public async Task<Bitmap?> GetThumbnailAsync(
            NewsletterItemDto item,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(item.Thumbnail))
                return null;

            // The item Id is the cache key when present, otherwise the thumbnail URL; two items
            // with the same Id share one bitmap.
            var cacheKey = item.Id ?? item.Thumbnail;
            if (_thumbnailCache.TryGetValue(cacheKey, out var cached))
                return cached;

            try
            {
                var bytes = await _httpClient.GetByteArrayAsync(item.Thumbnail, cancellationToken);
                using var ms = new MemoryStream(bytes);
                // 폭 제약 없이 원본 크기로 디코딩(판서식 모드에서 이미지를 화면에 넓게 표시).
                // 캐시에 다른 인스턴스가 이미 들어 있으면 그것을 반환(첫 호출이 이김)하며 새 항목은 폐기된다.
                var bitmap = new Bitmap(ms);
                // When two calls race, the first bitmap stored wins and is returned to both; the
                // losing one is disposed.
                var stored = _thumbnailCache.GetOrAdd(cacheKey, bitmap);
                if (!ReferenceEquals(stored, bitmap)) bitmap.Dispose();
                return stored;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// Cached bitmaps are not disposed here.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
            _itemsLock.Dispose();
        }
    }
}
