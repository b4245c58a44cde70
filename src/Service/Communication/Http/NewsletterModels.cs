/*
 * JSON shapes for newsletter items. JsonPropertyName maps the JSON keys onto PascalCase
 * properties, and title and publisher arrive as NewsletterLocalizedText.
 */
using System.Text.Json.Serialization;

namespace Spine.Service.Communication.Http;

public sealed class NewsletterItemDto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("href")]
    public string? Href { get; set; }

    [JsonPropertyName("publishedAt")]
    public string? PublishedAt { get; set; }

    [JsonPropertyName("thumbnail")]
    public string? Thumbnail { get; set; }

    [JsonPropertyName("title")]
    public NewsletterLocalizedText? Title { get; set; }

    [JsonPropertyName("publisher")]
    public NewsletterLocalizedText? Publisher { get; set; }
}

public sealed class NewsletterLocalizedText
{
    [JsonPropertyName("ko")]
    public string? Ko { get; set; }

    [JsonPropertyName("en")]
    public string? En { get; set; }

    /// <summary>
    /// The match on "en" is exact and case-sensitive, so "EN" or "en-US" take the Ko branch. Each
    /// branch falls back to the other text when its own is blank and never returns null. For
    /// example, with Ko null, En "Hi" and code "ja", the result is "Hi".
    /// </summary>
    public string Resolve(string languageCode)
    {
        if (languageCode == "en")
        {
            return string.IsNullOrWhiteSpace(En) ? Ko ?? string.Empty : En;
        }

        return string.IsNullOrWhiteSpace(Ko) ? En ?? string.Empty : Ko;
    }
}
