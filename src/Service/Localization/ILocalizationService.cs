/*
 * Contract for the current UI language: looks up strings by key, formats them with arguments, and
 * raises LanguageChanged when SetLanguage switches the language code and its culture.
 */
using System.Globalization;
using Spine.MVVM.Model.Localization;

namespace Spine.Service.Localization;

public interface ILocalizationService
{
    string CurrentLanguageCode { get; }
    CultureInfo CurrentCulture { get; }
    IReadOnlyList<LanguageOption> AvailableLanguages { get; }
    event Action? LanguageChanged;
    string GetString(string key);
    string Format(string key, params object[] args);
    void SetLanguage(string languageCode);
}
