/*
 * A selectable language: its code and the name shown for it.
 */
namespace Spine.MVVM.Model.Localization;

public sealed record LanguageOption(string Code, string DisplayName);
