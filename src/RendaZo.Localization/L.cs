namespace RendaZo.Localization;

/// <summary>Short static access to the current language for code and views.</summary>
public static class L
{
    public static Localizer Current => Localizer.Current;

    public static string T(string key) => Localizer.Translate(key);

    public static string F(string key, params object?[] args) => Localizer.FormatText(key, args);

    public static string YesNo(bool value) => Localizer.YesNo(value);
}
