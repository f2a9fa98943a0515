/*
 * Turns a relative entry path into a local path under a destination directory and refuses anything
 * that could land elsewhere. It also picks a free file name so that existing files are kept.
 */
namespace RendaZo.Core;

/// <summary>Guards against path traversal from extracted entries.</summary>
public static class SafePaths
{
    /// <summary>Returns <paramref name="relative"/> joined under <paramref name="destinationDirectory"/>, or throws if it escapes.</summary>
    public static string CombineUnder(string destinationDirectory, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative)) throw new ImageFormatException("Refusing an empty extract path.");
        // Both separators are split, so a ".." written with either one is caught before any path
        // is built.
        foreach (var part in relative.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "." || part == "..")
                throw new ImageFormatException($"Refusing unsafe extract path '{relative}'.");
        }
        if (Path.IsPathRooted(relative))
            throw new ImageFormatException($"Refusing rooted extract path '{relative}'.");

        var candidate = Path.GetFullPath(Path.Combine(destinationDirectory, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator makes the prefix test exact, so a sibling such as "out2" is not
        // accepted for "out".
        var root = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(candidate, Path.GetFullPath(destinationDirectory), StringComparison.OrdinalIgnoreCase))
            throw new ImageFormatException($"Refusing to extract outside '{destinationDirectory}'.");
        return candidate;
    }

    /// <summary>Appends " (2)", " (3)", … until the name is free, so extraction never overwrites silently.</summary>
    public static string UniqueFile(string path)
    {
        // A directory with that name also counts as taken.
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var directory = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // Numbered names run from 2 to 999; past that, a GUID suffix gives a name without checking
        // again.
        for (var n = 2; n < 1000; n++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        return Path.Combine(directory, $"{stem}-{Guid.NewGuid():N}{extension}");
    }
}
