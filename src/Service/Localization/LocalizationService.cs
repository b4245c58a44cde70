/*
 * Serves UI strings from per-language JSON assets and keeps the Korean dictionary loaded as a
 * fallback beside the current language. The constructor loads the fallback, then applies the
 * language saved in app settings through SetLanguage. SetLanguage loads the new dictionary,
 * updates the culture that Format uses, saves the code and raises LanguageChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Avalonia.Platform;
using Spine.MVVM.Model.Localization;

namespace Spine.Service.Localization;

public class LocalizationService : ILocalizationService
{
    private const string DefaultLanguageCode = "ko";

    private readonly IAppSettingsService _appSettingsService;

    private Dictionary<string, string> _currentStrings = new();
    private Dictionary<string, string> _defaultStrings = new();
    private string _currentLanguageCode = DefaultLanguageCode;
    private CultureInfo _currentCulture = new("ko");

    private readonly List<LanguageOption> _availableLanguages =
    [
        new(DefaultLanguageCode, "한국어"),
        new("en", "English")
    ];

    public string CurrentLanguageCode => _currentLanguageCode;

    public CultureInfo CurrentCulture => _currentCulture;

    public IReadOnlyList<LanguageOption> AvailableLanguages => _availableLanguages;

    public event Action? LanguageChanged;

    public LocalizationService(IAppSettingsService appSettingsService)
    {
        _appSettingsService = appSettingsService;

        // Loaded once and never replaced, so a key missing from the current language still
        // resolves to its Korean text.
        _defaultStrings = LoadLanguageDictionary(DefaultLanguageCode);

        var savedLanguageCode = _appSettingsService.GetLanguageCode();
        SetLanguage(savedLanguageCode);
    }

    public string GetString(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        // Lookup goes to the current language, then to Korean, then to the key itself; blank
        // values count as missing.
        if (_currentStrings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (_defaultStrings.TryGetValue(key, out var fallback) && !string.IsNullOrWhiteSpace(fallback))
        {
            return fallback;
        }

        return key;
    }

    public string Format(string key, params object?[] args)
    {
        var format = GetString(key);

        try
        {
            // If the template's placeholders don't match args, string.Format throws and the
            // template is returned unformatted.
            return string.Format(CurrentCulture, format, args);
        }
        catch
        {
            return format;
        }
    }

    public void SetLanguage(string languageCode)
    {
        var normalizedCode = NormalizeLanguageCode(languageCode);

        // _currentStrings is empty before the first load, so the constructor's call always loads,
        // even for the default code; the same holds after a load that came back empty.
        if (string.Equals(_currentLanguageCode, normalizedCode, StringComparison.OrdinalIgnoreCase)
            && _currentStrings.Count > 0)
        {
            return;
        }

        var dictionary = LoadLanguageDictionary(normalizedCode);
        // An empty dictionary means the asset was missing, unreadable or blank, so the language
        // falls back to "ko", and that is also the code saved to settings.
        if (dictionary.Count == 0)
        {
            normalizedCode = DefaultLanguageCode;
            dictionary = LoadLanguageDictionary(DefaultLanguageCode);
        }

        _currentLanguageCode = normalizedCode;
        _currentCulture = CreateCulture(normalizedCode);
        _currentStrings = dictionary;

        _appSettingsService.SetLanguageCode(normalizedCode);

        LanguageChanged?.Invoke();
    }

    private static string NormalizeLanguageCode(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return DefaultLanguageCode;
        }

        // For example, " EN " becomes "en". Any code other than "ko" or "en", such as "fr", maps
        // to "ko".
        var normalized = languageCode.Trim().ToLowerInvariant();

        return normalized switch
        {
            DefaultLanguageCode => DefaultLanguageCode,
            "en" => "en",
            _ => DefaultLanguageCode
        };
    }

    /// <summary>
    /// Maps the two supported codes to region-specific cultures, which Format uses for number and
    /// date formatting.
    /// </summary>
    private static CultureInfo CreateCulture(string languageCode)
    {
        try
        {
            return languageCode switch
            {
                DefaultLanguageCode => new CultureInfo("ko-KR"),
                "en" => new CultureInfo("en-US"),
                _ => new CultureInfo("ko-KR")
            };
        }
        catch
        {
            return new CultureInfo("ko-KR");
        }
    }

    private static Dictionary<string, string> LoadLanguageDictionary(string languageCode)
    {
        try
        {
            var uri = new Uri($"avares://Spine/Assets/Localization/strings.{languageCode}.json");
            using var stream = AssetLoader.Open(uri);
            using var reader = new StreamReader(stream);

            var json = reader.ReadToEnd();

            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, string>();
            }

            // A null result (the JSON literal null) and any read or parse error both yield an
            // empty dictionary.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }
}
