/*
 * Declares the supported languages and builds one string lookup per language code. Build passes
 * each table's Source text through TableParser.Parse and stores the result in a case-sensitive
 * dictionary. Any malformed or duplicate line in a table makes Build throw instead of returning a
 * partial catalog.
 */
using RendaZo.Localization.Tables;

namespace RendaZo.Localization;

internal static partial class StringCatalog
{
    /// <summary>
    /// Ten entries; the first argument of each is the code that Build uses as a key, and eight of
    /// these codes have a Build entry.
    /// </summary>
    public static readonly LanguageInfo[] Languages = new[]
    {
        new LanguageInfo("en", "English", "English", "en"),
        new LanguageInfo("zh-Hans", "简体中文", "Chinese (Simplified)", "zh-CN"),
        new LanguageInfo("zh-Hant", "繁體中文", "Chinese (Traditional)", "zh-TW"),
        new LanguageInfo("ja", "日本語", "Japanese", "ja-JP"),
        new LanguageInfo("ko", "한국어", "Korean", "ko-KR"),
        new LanguageInfo("de", "Deutsch", "German", "de-DE"),
        new LanguageInfo("fr", "Français", "French", "fr-FR"),
        new LanguageInfo("es", "Español", "Spanish", "es-ES"),
        new LanguageInfo("pt-BR", "Português (Brasil)", "Portuguese (Brazil)", "pt-BR"),
        new LanguageInfo("ru", "Русский", "Russian", "ru-RU"),
    };

    /// <summary>
    /// Parses every built-in table under its language code; ja and ko have no table and fall back
    /// to English.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> Build() => new(StringComparer.Ordinal)
    {
        ["en"] = TableParser.Parse(English.Source),
        ["zh-Hans"] = TableParser.Parse(ChineseSimplified.Source),
        ["zh-Hant"] = TableParser.Parse(ChineseTraditional.Source),
        ["de"] = TableParser.Parse(German.Source),
        ["fr"] = TableParser.Parse(French.Source),
        ["es"] = TableParser.Parse(Spanish.Source),
        ["pt-BR"] = TableParser.Parse(PortugueseBrazil.Source),
        ["ru"] = TableParser.Parse(Russian.Source),
    };
}
