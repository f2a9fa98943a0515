/*
 * Holds the process-wide UI language and maps string keys to text from tables that StringCatalog
 * builds once. Initialize picks a language from an explicit request, then a saved choice, then the
 * UI culture. SetLanguage resolves that choice, swaps the active table, sets the thread and
 * default cultures, optionally saves the code, and then raises change events so bindings refresh.
 * Lookups fall back from the active table to English and then to the key itself.
 */
using System.ComponentModel;

namespace RendaZo.Localization;

public sealed class Localizer : INotifyPropertyChanged
{
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = StringCatalog.Build();
    public static Localizer Current { get; } = new();
    public IReadOnlyList<LanguageInfo> Languages { get; } = StringCatalog.Languages;
    public string Code { get; private set; } = "en";
    public System.Globalization.CultureInfo Culture { get; private set; } = System.Globalization.CultureInfo.GetCultureInfo("en");
    /// <summary>
    /// Starts on English, so lookups work even before Initialize runs.
    /// </summary>
    private Dictionary<string, string> _active = Tables["en"];
    public IReadOnlyDictionary<string, string> ActiveTable => _active;
    public string this[string key] => Translate(key);
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? LanguageChanged;
    public static string Translate(string key) => Current.Get(key);
    public static string FormatText(string key, params object?[] args) => string.Format(Current.Culture, Translate(key), args);
    public static string YesNo(bool value) => Translate(value ? "Bool.Yes" : "Bool.No");
    public void Initialize(string? requested = null) => SetLanguage(requested ?? ReadSaved() ?? Detect(), false);
    public void SetLanguage(string? requested, bool persist = true)
    {
        var code = Resolve(requested) ?? "en";
        // Covers a code that Resolve returns but that has no table.
        if (!Tables.TryGetValue(code, out var table)) { code = "en"; table = Tables["en"]; }
        // First throws unless Languages has an entry for every code that reaches this line.
        var info = Languages.First(item => item.Code == code);
        Code = code; _active = table;
        Culture = System.Globalization.CultureInfo.GetCultureInfo(info.CultureName);
        System.Globalization.CultureInfo.CurrentCulture = Culture;
        System.Globalization.CultureInfo.CurrentUICulture = Culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = Culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = Culture;
        if (persist) { WriteSaved(code); }
        // A null property name tells listeners that every property changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        // "Item[]" is the name raised for indexer bindings, so bound this[key] lookups reread
        // their text.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Unknown or null codes give the English table, never null.
    /// </summary>
    public IReadOnlyDictionary<string, string> TableFor(string code) => Tables.TryGetValue(Resolve(code) ?? "en", out var table) ? table : Tables["en"];
    public static string Detect(System.Globalization.CultureInfo? culture = null)
    {
        culture ??= System.Globalization.CultureInfo.CurrentUICulture;
        // Walks from specific to neutral cultures and stops at the invariant culture, whose name
        // is empty. For example, de-CH becomes "de-ch" inside Resolve, and the alias switch maps
        // that to "de".
        for (var current = culture; current != null && !string.IsNullOrEmpty(current.Name); current = current.Parent)
        { if (Resolve(current.Name) is string code) { return code; } }
        // Last try with the two-letter language name before falling back to English.
        return Resolve(culture.TwoLetterISOLanguageName) ?? "en";
    }
    public static string? Resolve(string? requested)
    {
        if (string.IsNullOrWhiteSpace(requested)) { return null; }
        // Lets "pt_BR " match "pt-BR". The exact check below is case-insensitive but returns the
        // table's own casing.
        var normalized = requested.Trim().Replace('_', '-');
        var exact = Tables.Keys.FirstOrDefault(code => code.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (exact != null) { return exact; }
        return normalized.ToLowerInvariant() switch
        {
            "en" or "en-us" or "en-gb" or "en-au" or "en-ca" or "en-in" => "en",
            "zh" or "zh-cn" or "zh-sg" or "zh-hans" or "zh-hans-cn" or "cn" => "zh-Hans",
            "zh-tw" or "zh-hk" or "zh-mo" or "zh-hant" or "zh-hant-tw" or "zh-hant-hk" => "zh-Hant",
            "ja" or "ja-jp" => "ja", "ko" or "ko-kr" => "ko",
            "de" or "de-de" or "de-at" or "de-ch" => "de",
            "fr" or "fr-fr" or "fr-ca" or "fr-be" or "fr-ch" => "fr",
            "es" or "es-es" or "es-mx" or "es-ar" or "es-co" or "es-cl" => "es",
            "pt" or "pt-br" or "pt-pt" => "pt-BR",
            "ru" or "ru-ru" or "ru-by" or "ru-kz" => "ru",
            _ => null
        };
    }
    /// <summary>
    /// A key missing from both tables comes back unchanged, so gaps show as raw keys.
    /// </summary>
    private string Get(string key) => _active.TryGetValue(key, out var value)
        ? value
        : Tables["en"].TryGetValue(key, out value) ? value : key;
    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RendaZo", "language.txt");
    /// <summary>
    /// A missing, blank or unreadable file yields null, so Initialize moves on to Detect.
    /// </summary>
    private static string? ReadSaved() { try { var path = SettingsPath; return File.Exists(path) ? File.ReadAllText(path).Trim() is { Length: > 0 } s ? s : null : null; } catch (Exception) { return null; } }
    /// <summary>
    /// Any write error is swallowed, so the language switch still succeeds without saving.
    /// </summary>
    private static void WriteSaved(string code) { try { var path = SettingsPath; var directory = Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); } File.WriteAllText(path, code); } catch (Exception) { } }
}
public sealed record LanguageInfo(string Code, string NativeName, string EnglishName, string CultureName);
