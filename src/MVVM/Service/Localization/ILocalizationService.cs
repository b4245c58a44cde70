using System.Globalization;
using System.Collections.Generic;
using Spine.MVVM.Model.Localization;

namespace Spine.MVVM.Service.Localization;

/// <summary>
/// 정적 상수 문자열과 Avalonia ResourceDictionary 기반 애플리케이션 앱 다국어 서비스 인터페이스
/// </summary>
public interface ILocalizationService
{
	/// <summary>
	/// CurrentLanguageCode is the value given to SetLanguage, and CurrentCulture is the matching
	/// culture.
	/// </summary>
	string CurrentLanguageCode { get; }
	CultureInfo CurrentCulture { get; }
	IReadOnlyList<LanguageOption> AvailableLanguages { get; }
	/// <summary>
	/// Raised after SetLanguage, so UI bound to GetString results can refresh.
	/// </summary>
	event Action LanguageChanged;
	string GetString(string key);
	/// <summary>
	/// Args are inserted into the localized format string found under the key.
	/// </summary>
	string Format(string key, params object[] args);
	void SetLanguage(string languageCode);
}
