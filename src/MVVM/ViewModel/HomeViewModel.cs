/*
 * Fills the home tab's news cards from the newsletter service and keeps its texts in the current
 * language. Each RefreshAsync replaces the whole card list: it resolves titles and publishers for
 * the current language, gives each card a command that opens its link, and starts the thumbnail
 * load without waiting, so the image arrives later through the observable Image property. A
 * failing fetch is treated as an empty feed, and HasNews follows the card count. A language change
 * re-raises every binding and rebuilds the cards with force set to false.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Spine.Service;
using Spine.Service.Communication.Http;
using Spine.Service.Localization;

namespace Spine.MVVM.ViewModel;

/// <summary>
/// Home tab: the banner link to the site and the newsletter cards; the placeholder shows while
/// there is no news (also when the feed cannot be reached).
/// </summary>
public partial class HomeViewModel : ViewModelBase
{
    /// <summary>
    /// {0} takes the current language code in OpenMainLink.
    /// </summary>
    private const string MainLinkUrl = "https://www.vendor-site.example/{0}";

    /// <summary>
    /// Loaded once for all instances by the static constructor.
    /// </summary>
    private static readonly Bitmap _placeholderImage;

    private readonly INewsletterService _newsletterService;
    private readonly IUrlOpenerService _urlOpener;
    private readonly ILocalizationService _localizationService;

    [ObservableProperty]
    private bool hasNews;

    public ObservableCollection<NewsItem> NewsItems { get; } = new();

    public IImage? PlaceholderImage => _placeholderImage;
    public string Title => _localizationService.GetString("Home_Title");
    public string Subtitle => _localizationService.GetString("Home_Subtitle");
    public string PlaceholderText => _localizationService.GetString("Home_Placeholder");

    static HomeViewModel()
    {
        using var stream = AssetLoader.Open(new Uri("avares://Spine/Assets/Images/offline.png"));
        _placeholderImage = new Bitmap(stream);
    }

    public HomeViewModel(INewsletterService newsletterService, IUrlOpenerService urlOpener, ILocalizationService localizationService)
    {
        _newsletterService = newsletterService;
        _urlOpener = urlOpener;
        _localizationService = localizationService;
        // The cards carry text in the current language, so they are rebuilt from the cached feed.
        _localizationService.LanguageChanged += () =>
        {
            OnPropertyChanged(string.Empty);
            // Not awaited; force false lets the service answer from its cache.
            _ = RefreshAsync(false);
        };
    }

    [RelayCommand]
    private void OpenMainLink() => _urlOpener.Open(string.Format(MainLinkUrl, _localizationService.CurrentLanguageCode));

    public async Task RefreshAsync(bool force)
    {
        IReadOnlyList<NewsletterItemDto> items;
        try
        {
            items = await _newsletterService.GetItemsAsync(force);
        }
        catch (Exception)
        {
            // No feed and nothing cached: the placeholder shows.
            items = [];
        }

        var language = _localizationService.CurrentLanguageCode;
        NewsItems.Clear();
        foreach (var dto in items)
        {
            // Copied into a local so each card's command captures its own link.
            var href = dto.Href!;
            var item = new NewsItem(
                dto.Title!.Resolve(language),
                dto.Publisher?.Resolve(language) ?? string.Empty,
                dto.PublishedAt ?? string.Empty,
                new RelayCommand(() => _urlOpener.Open(href)));
            NewsItems.Add(item);
            // Not awaited, so the card shows before its thumbnail.
            _ = LoadThumbnailAsync(item, dto);
        }

        // Set after the loop, so the placeholder shows when the feed produced no cards.
        HasNews = NewsItems.Count > 0;
    }

    private async Task LoadThumbnailAsync(NewsItem item, NewsletterItemDto dto)
    {
        item.Image = await _newsletterService.GetThumbnailAsync(dto);
    }
}

/// <summary>
/// One news card; the thumbnail arrives after the card is shown.
/// </summary>
public partial class NewsItem : ObservableObject
{
    [ObservableProperty]
    private IImage? image;

    public string Title { get; }
    public string Description { get; }
    public string Date { get; }
    public IRelayCommand OpenCommand { get; }

    public NewsItem(string title, string description, string date, IRelayCommand openCommand)
    {
        Title = title;
        Description = description;
        Date = date;
        OpenCommand = openCommand;
    }
}
