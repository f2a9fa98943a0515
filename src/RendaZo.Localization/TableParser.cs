/*
 * Turns line-based key=value text into a case-sensitive dictionary, skipping blank lines and lines
 * starting with '#'.
 */
namespace RendaZo.Localization;

internal static class TableParser
{
    public static Dictionary<string, string> Parse(string source)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in source.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;
            var index = line.IndexOf('=');
            // -1 means no '=', and 0 means an empty key; both throw.
            if (index <= 0)
                throw new InvalidOperationException($"Invalid localization line: '{line}'.");
            // Only the whole line is trimmed, so "a = b" gives key "a " and value " b".
            var key = line[..index];
            // Later '=' signs stay in the value, so "a=b=c\n" gives key "a" and value "b=c" plus a
            // newline.
            var value = line[(index + 1)..].Replace("\\n", "\n", StringComparison.Ordinal);
            if (!values.TryAdd(key, value))
                throw new InvalidOperationException($"Duplicate localization key '{key}'.");
        }

        return values;
    }
}
