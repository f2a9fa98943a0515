namespace RendaZo.Core;

/// <summary>
/// An editable image: an open session's tree (or nothing, for a new image) with added, created,
/// renamed and removed entries laid over it, plus the label and flags it is saved with.
/// </summary>
/// <remarks>
/// The edits are kept as an immutable tree of nodes. A folder is read from its source only when an
/// edit reaches into it, so opening a large image costs nothing up front; every edit copies just
/// the nodes on its path, which makes a snapshot for undo a single reference.
/// </remarks>
public sealed class ImageComposition
{
    private Node _root;
    private IDirectoryEntry? _view;

    public ImageComposition(IImageSession? session)
    {
        _root = session is null ? new Node("", null, []) : new Node("", session.Root, null);
        if (session is null) return;
        var info = session.Info;
        // A blank label falls back to the default every image dialog uses.
        VolumeLabel = string.IsNullOrWhiteSpace(info.VolumeLabel) ? "CDROM" : info.VolumeLabel;
        // Only a plain ISO 9660 disc turns Joliet off; sources that are no disc at all (archives,
        // disks) keep the usual default and with it their long names.
        UseJoliet = info.HasJoliet || !info.HasIso9660;
        UseUdf = info.HasUdf;
    }

    public string VolumeLabel { get; set; } = "CDROM";
    public bool UseJoliet { get; set; } = true;
    public bool UseUdf { get; set; }
    /// <summary>A host file written as the El Torito boot image; an opened image's own boot record is not carried over.</summary>
    public string? BootImagePath { get; set; }
    public bool HasPendingChanges { get; private set; }

    /// <summary>The composed tree; every entry carries the path it has in the composition.</summary>
    public IDirectoryEntry Root => _view ??= View(_root, "/");

    /// <summary>The entry at <paramref name="imagePath"/>, matched case-insensitively, else null.</summary>
    public IDirectoryEntry? Find(string imagePath)
    {
        var names = Segments(imagePath);
        var entry = Root;
        for (var i = 0; i < names.Length; i++)
        {
            // Intermediate steps need folders only, which image readers list more cheaply.
            var candidates = i < names.Length - 1 ? entry.GetDirectories() : entry.GetChildren();
            var next = candidates.FirstOrDefault(child => child.Name.Equals(names[i], StringComparison.OrdinalIgnoreCase));
            if (next is null) return null;
            entry = next;
        }
        return entry;
    }

    /// <summary>Places a host file or folder (with everything below it) at <paramref name="imagePath"/>.</summary>
    public void Add(string hostPath, string imagePath)
    {
        var name = ImagePaths.GetName(imagePath);
        ImagePaths.EnsureFileName(name);
        var source = new HostDirectoryEntry(hostPath, imagePath);
        Edit(ImagePaths.GetParent(imagePath), children =>
        {
            EnsureFree(children, name, -1);
            return [.. children, new Node(name, source, null)];
        });
    }

    public void CreateFolder(string parentImagePath, string name)
    {
        ImagePaths.EnsureFileName(name);
        Edit(parentImagePath, children =>
        {
            EnsureFree(children, name, -1);
            return [.. children, new Node(name, null, [])];
        });
    }

    public void Rename(string imagePath, string newName)
    {
        ImagePaths.EnsureFileName(newName);
        var name = NameOf(imagePath);
        Edit(ImagePaths.GetParent(imagePath), children =>
        {
            var index = IndexOf(children, name, imagePath);
            // The entry itself doesn't count as a clash, so a change of case alone is allowed.
            EnsureFree(children, newName, index);
            var renamed = children.ToArray();
            renamed[index] = children[index] with { Name = newName };
            return renamed;
        });
    }

    public void Remove(string imagePath)
    {
        var name = NameOf(imagePath);
        Edit(ImagePaths.GetParent(imagePath), children =>
        {
            var index = IndexOf(children, name, imagePath);
            return children.Where((_, i) => i != index).ToArray();
        });
    }

    /// <summary>The label, flags and an item for every folder and file of <see cref="Root"/>.</summary>
    public ImageCreateRequest ToCreateRequest() => new()
    {
        VolumeLabel = VolumeLabel,
        UseJoliet = UseJoliet,
        UseUdf = UseUdf,
        BootImagePath = BootImagePath,
        Items = HostDirectoryEntry.Collect(Root).ToArray()
    };

    /// <summary>The whole state as it is now, for <see cref="CompositionHistory"/>.</summary>
    internal Snapshot Capture() => new(_root, VolumeLabel, UseJoliet, UseUdf, BootImagePath, HasPendingChanges);

    internal void Restore(Snapshot snapshot)
    {
        _root = snapshot.Root;
        _view = null;
        VolumeLabel = snapshot.VolumeLabel;
        UseJoliet = snapshot.UseJoliet;
        UseUdf = snapshot.UseUdf;
        BootImagePath = snapshot.BootImagePath;
        HasPendingChanges = snapshot.HasPendingChanges;
    }

    internal sealed record Snapshot(Node Root, string VolumeLabel, bool UseJoliet, bool UseUdf, string? BootImagePath, bool HasPendingChanges);

    /// <summary>
    /// One entry of the composition. <see cref="Children"/> is null while a folder still shows its
    /// <see cref="Source"/> unchanged; created folders have no source.
    /// </summary>
    internal sealed record Node(string Name, IDirectoryEntry? Source, IReadOnlyList<Node>? Children)
    {
        public bool IsDirectory => Children is not null || Source!.IsDirectory;
    }

    /// <summary>Replaces the children of the folder at <paramref name="folderPath"/> and copies the nodes above it.</summary>
    private void Edit(string folderPath, Func<IReadOnlyList<Node>, IReadOnlyList<Node>> change)
    {
        _root = Edit(_root, Segments(folderPath), 0, folderPath, change);
        _view = null;
        HasPendingChanges = true;
    }

    private static Node Edit(Node folder, string[] names, int depth, string folderPath,
        Func<IReadOnlyList<Node>, IReadOnlyList<Node>> change)
    {
        var children = ChildrenOf(folder);
        if (depth == names.Length) return folder with { Children = change(children) };
        var index = IndexOf(children, names[depth], folderPath);
        if (!children[index].IsDirectory)
            throw new ImageFormatException($"'{folderPath}' is not a folder in the image.");
        var copy = children.ToArray();
        copy[index] = Edit(children[index], names, depth + 1, folderPath, change);
        return folder with { Children = copy };
    }

    /// <summary>A folder's children, read from its source the first time an edit reaches it.</summary>
    private static IReadOnlyList<Node> ChildrenOf(Node folder) =>
        folder.Children ?? folder.Source!.GetChildren().Select(child => new Node(child.Name, child, null)).ToArray();

    private static int IndexOf(IReadOnlyList<Node> children, string name, string path)
    {
        for (var i = 0; i < children.Count; i++)
            if (children[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return i;
        throw new ImageFormatException($"'{path}' was not found in the image.");
    }

    /// <summary>Names compare case-insensitively, as the image file systems do.</summary>
    private static void EnsureFree(IReadOnlyList<Node> children, string name, int except)
    {
        for (var i = 0; i < children.Count; i++)
            if (i != except && children[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                throw new ImageFormatException($"'{name}' already exists in this folder.");
    }

    /// <summary>The last name of a path that must name an entry; the root itself can't be renamed or removed.</summary>
    private static string NameOf(string imagePath)
    {
        var name = ImagePaths.GetName(imagePath);
        if (name.Length == 0) throw new ImageFormatException("The image root cannot be renamed or removed.");
        return name;
    }

    private static string[] Segments(string imagePath) =>
        ImagePaths.Normalize(imagePath).Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Untouched sources are shown relocated to their composed path, so they are still read lazily;
    /// edited folders list their nodes.
    /// </summary>
    private static IDirectoryEntry View(Node node, string fullPath) =>
        node.Children is null
            ? new RelocatedEntry(node.Source!, node.Name, fullPath)
            : new VirtualDirectoryEntry(node.Name, fullPath,
                node.Children.Select(child => View(child, ImagePaths.Combine(fullPath, child.Name))).ToArray());
}
