/*
 * Holds one list row's display data as init-only values. Preformatted size and date text sits
 * beside the raw SizeBytes and SortModified values used for sorting. Thumbnail is the one mutable
 * property, and it raises PropertyChanged so an image can be attached after the row is already
 * bound. Kind and IconKind are computed from IsDirectory and the name's extension.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using RendaZo.Core;
using RendaZo.Localization;

namespace RendaZo.App;

/// <summary>One row in the central file list: a host file, a folder, or an entry inside a disc image.</summary>
public sealed class FileRow : INotifyPropertyChanged
{
    private static readonly HashSet<string> DiscExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        { ".iso", ".img", ".bin", ".cue", ".nrg", ".mdf", ".ccd", ".dmg", ".dsim", ".wim", ".esd" };

    private ImageSource? _thumbnail;

    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public required bool IsDirectory { get; init; }
    public required string SizeText { get; init; }
    public required string ModifiedText { get; init; }

    public long SizeBytes { get; init; }
    public long SortModified { get; init; }
    public string Location { get; init; } = "";
    public bool IsParent { get; init; }
    public bool IsSearchResult { get; init; }
    public IDirectoryEntry? Entry { get; init; }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // Assigning the same image object again raises no event.
            if (ReferenceEquals(_thumbnail, value)) return;
            _thumbnail = value;
            PropertyChanged?.Invoke(this, new(nameof(Thumbnail)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses 1024-based units with at most one decimal, so 1023 gives "1023 B", 1536 gives "1.5 KB",
    /// and 2048 gives "2 KB". Negative values fall into the bytes branch.
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.#} GB"
    };

    public string Kind => IsDirectory ? L.T("Kind.Folder") : L.T("Kind.File");
    /// <summary>
    /// The extension is taken from Name and compared without regard to case, so "GAME.ISO" gets the
    /// Disc icon.
    /// </summary>
    public string IconKind =>
        IsDirectory ? "Folder" :
        DiscExtensions.Contains(Path.GetExtension(Name)) ? "Disc" : "File";
}
