/*
 * Contract for fetching newsletter items and their thumbnails as Avalonia bitmaps, with both calls
 * cancellable through a token.
 */
using Avalonia.Media.Imaging;

namespace Spine.Service.Communication.Http;

public interface INewsletterService
{
    Task<IReadOnlyList<NewsletterItemDto>> GetItemsAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable result lets an item produce no thumbnail.
    /// </summary>
    Task<Bitmap?> GetThumbnailAsync(
        NewsletterItemDto item,
        CancellationToken cancellationToken = default);
}
