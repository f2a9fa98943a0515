/*
 * Turns a flat list of paths and entries into a browsable directory tree. Build walks each
 * normalized path from a synthetic root, creating a DirectoryNode for each missing folder segment
 * and storing the supplied entry only at a file's last segment. DirectoryNode then acts as the
 * tree's entry type, and its Find walks the same case-insensitive maps that Build filled.
 */
using RendaZo.Core;

namespace RendaZo.Formats.Extra;

internal static class PathTree
{
    public static DirectoryNode Build(IEnumerable<(string Path, IDirectoryEntry Entry)> files)
    {
        var root = new DirectoryNode("", "/");
        foreach (var (path, entry) in files)
        {
            // A path with no non-empty segments gives no parts, so the loop does not run and that
            // entry is dropped.
            var parts = ImagePaths.Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var directory = root;
            var current = "";
            for (var i = 0; i < parts.Length; i++)
            {
                current = ImagePaths.Combine(current, parts[i]);
                // A directory entry falls through here, so its last segment becomes a new
                // DirectoryNode and the entry object itself is not kept; a repeated file path
                // overwrites the earlier entry. For example, "/a/b.txt" creates node "a" and
                // stores b.txt in its Files.
                if (i == parts.Length - 1 && !entry.IsDirectory)
                {
                    directory.Files[parts[i]] = entry;
                    break;
                }

                // Names match case-insensitively, so "/A/x" and "/a/y" share one node.
                if (!directory.Directories.TryGetValue(parts[i], out var next))
                {
                    next = new DirectoryNode(parts[i], current);
                    directory.Directories[parts[i]] = next;
                }

                directory = next;
            }
        }
        return root;
    }
}

internal sealed class DirectoryNode : IDirectoryEntry
{
    public DirectoryNode(string name, string fullPath)
    {
        Name = name;
        FullPath = fullPath;
    }

    /// <summary>
    /// Folders and files are kept in separate maps, so a folder and a file with the same name can
    /// both exist.
    /// </summary>
    public Dictionary<string, DirectoryNode> Directories { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, IDirectoryEntry> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory => true;
    public long Size => 0;
    public DateTime? LastWriteTimeUtc => null;

    /// <summary>Subdirectories only, ordered by name.</summary>
    public IEnumerable<IDirectoryEntry> GetDirectories() => Directories.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase);

    public IEnumerable<IDirectoryEntry> GetChildren()
    {
        foreach (var directory in GetDirectories())
        {
            yield return directory;
        }
        foreach (var file in Files.Values.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            yield return file;
        }
    }

    public Stream OpenRead(long maxBytes = -1) => throw new InvalidOperationException("Cannot open a directory as a stream.");

    /// <summary>
    /// Each segment checks folders before files, so a same-named folder wins; reaching a file
    /// before the last segment returns null.
    /// </summary>
    public IDirectoryEntry? Find(string imagePath)
    {
        var normalized = ImagePaths.Normalize(imagePath);
        if (normalized == "/")
        {
            return this;
        }

        IDirectoryEntry? current = this;
        foreach (var part in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (current is not DirectoryNode directory)
            {
                return null;
            }

            if (directory.Directories.TryGetValue(part, out var sub))
            {
                current = sub;
            }
            else if (directory.Files.TryGetValue(part, out var file))
            {
                current = file;
            }
            else
            {
                return null;
            }
        }
        return current;
    }
}
