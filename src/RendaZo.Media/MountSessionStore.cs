/*
 * Keeps the list of active mounts as an indented JSON array in RendaZo\mounts.json under the
 * roaming application data folder. Every call reads the whole file again, and every change
 * rewrites it. Lookups match source and mounted paths case-insensitively.
 */
using System.Text.Json;

namespace RendaZo.Media;

public sealed class MountRecord
{
    public string Source { get; set; } = "";
    public string MountedPath { get; set; } = "";
    public string? DriveLetter { get; set; }
    public string Backend { get; set; } = "windows";
}

public static class MountSessionStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public static event Action? Changed;
    public static IReadOnlyList<MountRecord> List() => Load();

    public static void Add(MountRecord record)
    {
        var items = Load();
        // Drops any record whose source or mounted path equals either path of the new one, so
        // remounting an image replaces its old entry instead of adding a second.
        items.RemoveAll(item => Same(item, record.Source) || Same(item, record.MountedPath));
        items.Add(record);
        Save(items);
    }

    public static void Remove(string sourceOrMounted)
    {
        var items = Load();
        items.RemoveAll(item => Same(item, sourceOrMounted));
        Save(items);
    }

    public static void Clear() => Save([]);

    public static MountRecord? Find(string sourceOrLetterOrMounted)
    {
        // Trimming turns "E:" or "E:\" into "E", so a one-character result is also compared with
        // each record's stored letter; a full path stays longer and matches only by path.
        var letter = sourceOrLetterOrMounted.TrimEnd(':', '\\');
        return Load().FirstOrDefault(item =>
            Same(item, sourceOrLetterOrMounted) ||
            (letter.Length == 1 && string.Equals(item.DriveLetter?.TrimEnd(':', '\\'), letter, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool Same(MountRecord item, string value) =>
        string.Equals(item.Source, value, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(item.MountedPath, value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing, unreadable or malformed file reads as an empty list, so callers never see a load
    /// error.
    /// </summary>
    private static List<MountRecord> Load()
    {
        try
        {
            var path = StorePath;
            if (!File.Exists(path)) return [];
            return JsonSerializer.Deserialize<List<MountRecord>>(File.ReadAllText(path), Json) ?? [];
        }
        catch (Exception)
        {
            return [];
        }
    }

    private static void Save(List<MountRecord> items)
    {
        try
        {
            var path = StorePath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(path, JsonSerializer.Serialize(items, Json));
            // Listeners are told only after the file was written; a failed save is swallowed and
            // raises nothing.
            Changed?.Invoke();
        }
        catch (Exception)
        {
        }
    }

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RendaZo", "mounts.json");
}
