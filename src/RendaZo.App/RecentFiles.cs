namespace RendaZo.App;

/// <summary>
/// Most-recently-used image list — kept in a small text file under
/// %AppData%\RendaZo (no settings store needed). Missing files are
/// dropped when read.
/// </summary>
internal static class RecentFiles
{
    private const int Limit = 15;

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "RendaZo", "recent.txt");

    /// <summary>Existing recent paths, newest first.</summary>
    public static IReadOnlyList<string> List()
    {
        try
        {
            string store = StorePath;
            if (!File.Exists(store)) return Array.Empty<string>();

            // Blank and vanished paths are dropped and case-insensitive duplicates collapse to the
            // first, i.e. newest, entry.
            return File.ReadAllLines(store)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && File.Exists(line))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(Limit)
                .ToArray();
        }
        catch (Exception)
        {
            // A missing or unreadable store reads as an empty list rather than an error.
            return Array.Empty<string>();
        }
    }

    /// <summary>Puts <paramref name="path"/> at the top of the list.</summary>
    public static void Add(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // The new path goes first and any older copy of it is removed, so with 15 stored
            // entries plus a new one the oldest falls off.
            var next = new[] { full }
                .Concat(List().Where(item => !item.Equals(full, StringComparison.OrdinalIgnoreCase)))
                .Take(Limit);

            string? folder = Path.GetDirectoryName(StorePath);
            // The AppData subfolder may not exist on first run.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(StorePath, next);
        }
        catch (Exception)
        {
            // Recent files are a convenience — never fail an open over this.
        }
    }

    /// <summary>Empties the list.</summary>
    public static void Clear()
    {
        try
        {
            // Failure to delete is ignored, matching the rest of this class.
            if (File.Exists(StorePath)) File.Delete(StorePath);
        }
        catch (Exception)
        {
        }
    }
}
