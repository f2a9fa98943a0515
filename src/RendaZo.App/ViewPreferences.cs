using System;
using System.IO;

namespace RendaZo.App;

/// <summary>The explorer presentation modes the user can switch between.</summary>
internal enum ExplorerView
{
    Details,
    Icons,
    Tiles,
    List,
    SmallIcons
}

/// <summary>Persists the explorer view in its own file, independent of the
/// settings store.</summary>
internal static class ViewPreferences
{
    /// <summary>The view in effect, loaded once and kept in step with the store.</summary>
    public static ExplorerView Current { get; private set; } = Load();

    /// <summary>Records a new view both in memory and on disk.</summary>
    public static void Set(ExplorerView view)
    {
        Current = view;
        try
        {
            var path = StorePath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Stored as the enum name, which Load parses back; the in-memory value is set even if
            // the write fails.
            File.WriteAllText(path, view.ToString());
        }
        catch (Exception)
        {
            // a missing or unwritable file just means the preference is not remembered
        }
    }

    private static ExplorerView Load()
    {
        try
        {
            var path = StorePath;
            var stored = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            // Enum.TryParse also accepts numeric text, so "2" would load as Tiles.
            return Enum.TryParse(stored, out ExplorerView parsed) ? parsed : ExplorerView.Details;
        }
        catch (Exception)
        {
            return ExplorerView.Details;
        }
    }

    /// <summary>
    /// The file lives under the roaming application data folder in a RendaZo subfolder.
    /// </summary>
    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RendaZo", "view.txt");
}
