/*
 * Runs the main window of a disc-image tool: a host file pane and an image pane that shows either
 * an opened image (_session) or an editable composition (_composition), which ImageRoot and
 * FindImage always prefer. Every edit to the image goes through MutateImage, so the undo history,
 * the list, the folder tree and the title move together. Long work runs through RunJob on the job
 * scheduler; its Changed callbacks are marshalled to the UI thread and either run one success
 * action or show one error. Saving writes a staging file, and FinishImageWrite then swaps it into
 * place, reopens the result and resumes any action that ConfirmProceed put on hold in _afterSave.
 * Recursive searches run on the thread pool, cancel their predecessors through token sources and
 * post their rows back through the Dispatcher.
 */
using System.Collections.ObjectModel;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.IO.Enumeration;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RendaZo.Core;
using RendaZo.Formats.Dsim;
using RendaZo.Formats.Extra;
using RendaZo.Localization;
using RendaZo.Media;

namespace RendaZo.App;

public partial class MainWindow
{
    /// <summary>
    /// Extensions that UpdatePreview shows as text whatever the file size. Matching ignores case,
    /// so ".TXT" counts as ".txt".
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".inf", ".ini", ".cfg", ".cue", ".xml", ".json", ".log", ".bat", ".ps1"
    };

    /// <summary>
    /// Extensions that UpdatePreview decodes as bitmaps. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif"
    };

    /// <summary>
    /// Action to resume once a save started from ConfirmProceed has finished. FinishImageWrite
    /// reads it and ClearAfterSave resets it to None.
    /// </summary>
    private AfterSaveAction _afterSave;
    /// <summary>
    /// Path to open after the save when _afterSave is OpenImage; null for every other action.
    /// </summary>
    private string? _openAfterSave;
    /// <summary>
    /// Staging file of the write that just succeeded, handed from StartImageWrite's success
    /// callback to FinishImageWrite, which clears it before anything else.
    /// </summary>
    private string? _saveStaging;
    /// <summary>
    /// Final destination paired with _saveStaging; FinishImageWrite does nothing unless both are
    /// set.
    /// </summary>
    private string? _saveDest;
    /// <summary>
    /// Whether FinishImageWrite reopens the written file without asking about unsaved changes in
    /// the current composition.
    /// </summary>
    private bool _reloadWithoutPrompt;
    /// <summary>
    /// Set once a save-then-close has finished, so OnClosing lets the window close without
    /// prompting or hiding to the tray.
    /// </summary>
    private bool _allowClose;
    private readonly ImapiBurner _burner = new();
    private readonly UsbWriter _usb = new();
    /// <summary>
    /// Back/forward history of image folders, starting at the root. _imageNavIndex points at the
    /// current entry.
    /// </summary>
    private readonly List<string> _imageNav = new() { "/" };
    private int _imageNavIndex;
    /// <summary>
    /// While true, RememberImageNav records nothing, so moving through the history with Back or
    /// Forward does not add new history entries.
    /// </summary>
    private bool _navLock;
    /// <summary>
    /// Snapshots of the composition for undo and redo. MutateImage records one before each edit.
    /// </summary>
    private readonly CompositionHistory _history = new();
    /// <summary>
    /// True while the host list holds recursive search results rather than a folder listing, so
    /// leaving search mode knows to reload the folder.
    /// </summary>
    private bool _hostSearching;
    /// <summary>
    /// Same as _hostSearching, for the image list.
    /// </summary>
    private bool _imageSearching;
    /// <summary>
    /// Token source of the running host search. Starting a new search cancels it, and results from
    /// a cancelled search are dropped.
    /// </summary>
    private CancellationTokenSource? _hostSearchCts;
    private CancellationTokenSource? _imageSearchCts;
    private readonly ImageFormatRegistry _registry;
    private readonly JobScheduler _jobs = new();
    private readonly UniversalMounter _mounter = new();
    private readonly ObservableCollection<FileRow> _hostRows = new();
    private readonly ObservableCollection<FileRow> _imageRows = new();
    /// <summary>
    /// The opened image, or null for a new composition or when no image is loaded. It is disposed
    /// whenever it is replaced or closed.
    /// </summary>
    private IImageSession? _session;
    /// <summary>
    /// Editable layer over _session, or a stand-alone new image. HasPendingChanges on it drives the
    /// unsaved prompt and the title.
    /// </summary>
    private ImageComposition? _composition;
    /// <summary>
    /// Current host folder. An empty string means the pane lists drives instead of a folder.
    /// </summary>
    private string _hostPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Current folder inside the image, in the image's slash-separated path form.
    /// </summary>
    private string _imagePath = "/";
    /// <summary>
    /// Set while SyncHostTree selects nodes in code, so HostTree_SelectedItemChanged does not treat
    /// that selection as navigation.
    /// </summary>
    private bool _ignoreHostTree;
    private bool _ignoreImageTree;
    /// <summary>
    /// Paths from the last Cut. HostPaste_Click treats a paste as a move only when the clipboard
    /// still holds exactly these paths.
    /// </summary>
    private string[]? _cutPaths;
    private string _hostSortKey = "Name";
    private string _imageSortKey = "Name";
    private ListSortDirection _hostSortDir;
    private ListSortDirection _imageSortDir;
    /// <summary>
    /// Stays false until the constructor has finished, so selection, filter and media handlers
    /// fired while the window is being built do nothing.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// The host pane's tree and list are built lazily on first need by EnsureHostLoaded.
    /// </summary>
    private bool _hostLoaded;
    /// <summary>
    /// Set by ExitApplication so OnClosing skips hiding to the tray and goes on to the
    /// unsaved-changes check.
    /// </summary>
    private bool _forceClose;
    private TrayIconService? _tray;

    public MainWindow()
    {
        // The registry is created first because the handlers and list refreshes below ask it which
        // paths are images.
        _registry = Catalog.Create();
        InitializeComponent();
        HostList.ItemsSource = _hostRows;
        ImageList.ItemsSource = _imageRows;
        // Job changes can come from worker threads, so the refresh is marshalled through
        // InvokeOnUi.
        _jobs.JobsChanged += (_, _) => InvokeOnUi(RefreshJobUi);
        L.Current.LanguageChanged += OnLanguageChanged;
        BuildLanguageMenu();
        BuildRecentMenu();
        // Both panes start sorted by name, with the parent row first and folders before files, as
        // ApplyListSort sets up.
        ApplyListSort(_hostRows, "Name", ListSortDirection.Ascending);
        ApplyListSort(_imageRows, "Name", ListSortDirection.Ascending);
        RefreshImageList();
        ApplyExplorerView();
        UpdateCounts();
        UpdateTitle();
        ApplyChrome();
        ApplyVirtualDrive();
        // The tray's "open location" action may arrive before the host pane was ever shown, so it
        // loads the pane first.
        _tray = new TrayIconService(this, _mounter, () => ExitApplication(), path =>
        {
            EnsureHostLoaded();
            LoadHost(path);
        });
        _tray.Apply();
        MountSessionStore.Changed += OnMountsChanged;
        // From here on, UI event handlers do real work. SelectSavedMedia runs after this point, so
        // choosing the saved media also refreshes the capacity readout.
        _uiReady = true;
        SelectSavedMedia();
    }

    /// <summary>
    /// Handles command-line arguments after the window exists. Blank arguments are dropped first,
    /// and no arguments at all starts a fresh composition.
    /// </summary>
    internal void HandleStartup(string[] args)
    {
        var values = args.Where(arg => !string.IsNullOrWhiteSpace(arg)).ToArray();
        if (values.Length == 0)
        {
            NewImageCore();
            return;
        }
        // "--extract-here <image>" extracts the whole image beside itself. Without a path after
        // it, the argument falls through to the plain file search below.
        if (values[0] == "--extract-here" && values.Length > 1)
        {
            ExtractImageHere(values[1]);
            return;
        }
        // "--mount <image>" opens the image and then mounts whatever is open. If the open fails or
        // is deferred, Mount_Click acts on the image that is still open, or asks for a file.
        if (values[0] == "--mount" && values.Length > 1)
        {
            OpenImage(values[1]);
            Mount_Click(this, new RoutedEventArgs());
            return;
        }
        // Any other case opens the first argument that is an existing file of a registered format.
        // Arguments that match nothing are ignored.
        var file = values.FirstOrDefault(path => File.Exists(path) && _registry.FindForPath(path) is not null);
        if (file is not null)
        {
            OpenImage(file);
        }
    }

    /// <summary>
    /// Enables host context-menu items from the current selection each time the menu opens. The
    /// ".." row counts toward "Open" but not toward any action on items.
    /// </summary>
    private void HostContext_Opened(object sender, RoutedEventArgs e)
    {
        var selection = HostList.SelectedItems.Cast<FileRow>().ToList();
        // Only a single selected non-folder file of a registered image format enables the open,
        // mount and extract-here items. The ".." row is a directory, so it never does.
        var single = selection.Count == 1 ? selection[0] : null;
        var image = single is { IsDirectory: false } && _registry.FindForPath(single.FullPath) is not null;
        SetEnabled(HostCtxOpen, selection.Count == 1);
        SetEnabled(HostCtxOpenImage, image);
        SetEnabled(HostCtxMount, image);
        SetEnabled(HostCtxExtractHere, image);
        var any = selection.Where(row => !row.IsParent).ToList();
        SetEnabled(HostCtxAdd, any.Count > 0);
        SetEnabled(HostCtxCreate, any.Count > 0);
        // Cut, paste, delete, rename and new folder also need a real current folder; while the
        // pane lists drives, _hostPath is empty and these stay disabled.
        SetEnabled(HostCtxCut, any.Count > 0 && !string.IsNullOrEmpty(_hostPath));
        SetEnabled(HostCtxCopy, any.Count > 0);
        SetEnabled(HostCtxPaste, HostFileOps.ClipboardFiles().Length > 0 && !string.IsNullOrEmpty(_hostPath));
        SetEnabled(HostCtxDelete, any.Count > 0 && !string.IsNullOrEmpty(_hostPath));
        SetEnabled(HostCtxRename, any.Count == 1 && !string.IsNullOrEmpty(_hostPath));
        SetEnabled(HostCtxNewFolder, !string.IsNullOrEmpty(_hostPath));
        SetEnabled(HostCtxExplorer, any.Count == 1 || !string.IsNullOrEmpty(_hostPath));
        SetEnabled(HostCtxCopyPath, any.Count == 1 || !string.IsNullOrEmpty(_hostPath));
        SetEnabled(HostCtxProperties, any.Count == 1);
    }

    /// <summary>
    /// Enables image context-menu items. The ".." row is removed from the selection first, so it
    /// never counts toward these actions.
    /// </summary>
    private void ImageContext_Opened(object sender, RoutedEventArgs e)
    {
        var selection = ImageList.SelectedItems.Cast<FileRow>().Where(row => !row.IsParent).ToList();
        // Extract, add and new folder need some image content, either an opened image or a
        // composition.
        var hasRoot = ImageRoot is not null;
        SetEnabled(ImageCtxOpen, selection.Count == 1);
        SetEnabled(ImageCtxExtract, hasRoot);
        SetEnabled(ImageCtxExtractHere, hasRoot && !string.IsNullOrEmpty(_hostPath));
        SetEnabled(ImageCtxAdd, hasRoot);
        SetEnabled(ImageCtxRemove, selection.Count > 0);
        SetEnabled(ImageCtxNewFolder, hasRoot);
        SetEnabled(ImageCtxRename, selection.Count == 1);
        SetEnabled(ImageCtxCopy, selection.Count > 0);
        // Hashing works only on a single selected file, never on a folder.
        SetEnabled(ImageCtxHash, selection.Count == 1 && selection[0].IsDirectory is false);
        SetEnabled(ImageCtxCopyPath, selection.Count == 1);
        SetEnabled(ImageCtxProperties, selection.Count == 1);
    }

    // ---- Host context actions ----

    private void HostOpen_Click(object sender, RoutedEventArgs e) => HostOpenSelected();

    /// <summary>
    /// Opens the selected host file as an image. OpenImage may first ask about unsaved changes.
    /// </summary>
    private void HostOpenImage_Click(object sender, RoutedEventArgs e)
    {
        if (HostList.SelectedItem is FileRow { IsDirectory: false } row)
        {
            OpenImage(row.FullPath);
        }
    }

    /// <summary>
    /// Opens the selected file and then mounts it, but only if the open really replaced the
    /// session.
    /// </summary>
    private void HostMount_Click(object sender, RoutedEventArgs e)
    {
        if (HostList.SelectedItem is FileRow { IsDirectory: false } row)
        {
            OpenImage(row.FullPath);
            // A cancelled unsaved prompt, a save that runs first or a failed open leaves another
            // image open; that one is not mounted.
            if (ImageOutput.SamePath(_session?.SourcePath, row.FullPath))
            {
                Mount_Click(sender, e);
            }
        }
    }

    /// <summary>
    /// Extracts the selected image file into a folder beside it; see ExtractImageHere.
    /// </summary>
    private void HostExtractHere_Click(object sender, RoutedEventArgs e)
    {
        if (HostList.SelectedItem is FileRow { IsDirectory: false } row)
        {
            ExtractImageHere(row.FullPath);
        }
    }

    /// <summary>
    /// Puts the selection on the clipboard as a cut and remembers the paths, so a later paste in
    /// the host pane can tell it should move them.
    /// </summary>
    private void HostCut_Click(object sender, RoutedEventArgs e)
    {
        var paths = SelectedHostPaths();
        HostFileOps.CopyToClipboard(paths, cut: true);
        _cutPaths = paths.ToArray();
    }

    /// <summary>
    /// A copy clears any remembered cut, so the next paste copies.
    /// </summary>
    private void HostCopy_Click(object sender, RoutedEventArgs e)
    {
        HostFileOps.CopyToClipboard(SelectedHostPaths(), cut: false);
        _cutPaths = null;
    }

    /// <summary>
    /// Pastes clipboard files into the current host folder, then reloads it. Any exception is shown
    /// as an alert.
    /// </summary>
    private void HostPaste_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrEmpty(_hostPath))
            {
                return;
            }
            var files = HostFileOps.ClipboardFiles();
            // The paste is a move only if the clipboard still holds exactly the cut paths (same
            // count, each one found, ignoring case). If another program replaced the clipboard, it
            // is a copy.
            var cut = _cutPaths is not null
                      && files.Length == _cutPaths.Length
                      && files.All(file => _cutPaths.Contains(file, StringComparer.OrdinalIgnoreCase));
            HostFileOps.PasteInto(_hostPath, cut);
            if (cut)
            {
                _cutPaths = null;
            }
            LoadHost(_hostPath);
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Asks for confirmation, hands the selected paths to HostFileOps.Recycle, then reloads the
    /// folder.
    /// </summary>
    private void HostDelete_Click(object sender, RoutedEventArgs e)
    {
        var paths = SelectedHostPaths();
        if (paths.Count == 0 || string.IsNullOrEmpty(_hostPath))
        {
            return;
        }
        if (MessageBox.Show(this, L.F("Msg.ConfirmDelete", paths.Count), L.T("App.Title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            HostFileOps.Recycle(paths);
            LoadHost(_hostPath);
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Renames the selected host file or folder within the current folder. A name that differs only
    /// in letter case counts as unchanged and does nothing.
    /// </summary>
    private void HostRename_Click(object sender, RoutedEventArgs e)
    {
        if (HostList.SelectedItem is not FileRow row || row.IsParent || string.IsNullOrEmpty(_hostPath))
        {
            return;
        }
        var name = NamePromptWindow.Ask(this, L.T("Prompt.Rename"), row.Name);
        if (name is null || name.Equals(row.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        try
        {
            // The new name is combined with the current folder, so the item stays in place; Move
            // throws if the target exists, and the exception becomes an alert.
            var target = Path.Combine(_hostPath, name);
            if (row.IsDirectory)
            {
                Directory.Move(row.FullPath, target);
            }
            else
            {
                File.Move(row.FullPath, target);
            }
            LoadHost(_hostPath);
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Creates a folder under the current host folder, with the localized folder kind offered as
    /// the default name.
    /// </summary>
    private void HostNewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_hostPath))
        {
            return;
        }
        var name = NamePromptWindow.Ask(this, L.T("Prompt.NewFolder"), L.T("Kind.Folder"));
        if (name is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.Combine(_hostPath, name));
            LoadHost(_hostPath);
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    private void HostSelectAll_Click(object sender, RoutedEventArgs e) => HostList.SelectAll();

    /// <summary>
    /// Reloads the current folder, or the drive list when no folder is current.
    /// </summary>
    private void HostRefresh_Click(object sender, RoutedEventArgs e) => LoadHost(string.IsNullOrEmpty(_hostPath) ? "" : _hostPath);

    /// <summary>
    /// Copies the selected row's full path, or the current folder when nothing is selected. An
    /// empty path (drive list with no selection) copies nothing.
    /// </summary>
    private void HostCopyPath_Click(object sender, RoutedEventArgs e)
    {
        var path = (HostList.SelectedItem as FileRow)?.FullPath ?? _hostPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            Clipboard.SetText(path);
        }
    }

    /// <summary>
    /// Same choice of path as HostCopyPath_Click, passed to HostFileOps.OpenInExplorer.
    /// </summary>
    private void HostExplorer_Click(object sender, RoutedEventArgs e)
    {
        var path = (HostList.SelectedItem as FileRow)?.FullPath ?? _hostPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            HostFileOps.OpenInExplorer(path);
        }
    }

    /// <summary>
    /// Shows properties for the selected host row. Folders get an empty size text.
    /// </summary>
    private void HostProperties_Click(object sender, RoutedEventArgs e)
    {
        if (HostList.SelectedItem is not FileRow row)
        {
            return;
        }
        PropertiesWindow.Show(this, row.Name, row.FullPath, row.Kind, row.IsDirectory ? "" : row.SizeText, row.ModifiedText);
    }

    // ---- Image context actions ----

    private void ImageOpen_Click(object sender, RoutedEventArgs e) => ImageOpenSelected();

    /// <summary>
    /// Extracts the selected image items into the current host folder. Nothing happens while the
    /// host pane lists drives.
    /// </summary>
    private void ImageExtractHere_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_hostPath))
        {
            return;
        }
        ExtractSelectedTo(_hostPath);
    }

    /// <summary>
    /// Makes a composition exist before prompting, so an opened image gains an editable layer. The
    /// folder is then created in the current image folder through MutateImage, which makes the
    /// change undoable.
    /// </summary>
    private void ImageNewFolder_Click(object sender, RoutedEventArgs e)
    {
        EnsureComposition();
        var name = NamePromptWindow.Ask(this, L.T("Prompt.NewFolder"), L.T("Kind.Folder"));
        if (name is null)
        {
            return;
        }
        try
        {
            MutateImage(() => _composition!.CreateFolder(_imagePath, name));
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Renames one image entry through the composition. A failure is rolled back by MutateImage and
    /// shown as an alert.
    /// </summary>
    private void ImageRename_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.SelectedItem is not FileRow { IsParent: false } row)
        {
            return;
        }
        EnsureComposition();
        var name = NamePromptWindow.Ask(this, L.T("Prompt.Rename"), row.Name);
        if (name is null)
        {
            return;
        }
        try
        {
            MutateImage(() => _composition!.Rename(row.FullPath, name));
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    private void ImageSelectAll_Click(object sender, RoutedEventArgs e) => ImageList.SelectAll();

    private void ImageCopyPath_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.SelectedItem is FileRow row)
        {
            Clipboard.SetText(row.FullPath);
        }
    }

    private void ImageProperties_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.SelectedItem is not FileRow { IsParent: false } row)
        {
            return;
        }
        PropertiesWindow.Show(this, row.Name, row.FullPath, row.Kind, row.IsDirectory ? "" : row.SizeText, row.ModifiedText);
    }

    /// <summary>
    /// Copies image items to the system clipboard: they are first extracted into a new temporary
    /// folder, and once the job succeeds, every entry of that folder goes on the clipboard.
    /// </summary>
    private void ImageCopy_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedImageRows();
        if (selected.Count == 0)
        {
            return;
        }
        // A fresh GUID folder keeps this copy from mixing with files left over from earlier
        // copies.
        var folder = Path.Combine(Path.GetTempPath(), "RendaZo", "clip", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        RunJob(L.T("Job.Extract"), job =>
        {
            foreach (var row in selected)
            {
                // Entries that no longer resolve, for example because they were removed since the
                // selection was made, are skipped.
                var entry = FindImage(row.FullPath);
                if (entry is null)
                {
                    continue;
                }
                entry.ExtractEntry(folder, job);
            }
        }, () =>
        {
            HostFileOps.CopyToClipboard(Directory.GetFileSystemEntries(folder), cut: false);
        });
    }

    // ---- Invert / Select All / Refresh for both panes ----

    private void Invert_Click(object sender, RoutedEventArgs e) =>
        Invert(HostPane?.Visibility == Visibility.Visible && HostList.IsKeyboardFocusWithin ? HostList : ImageList);

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (HostPane?.Visibility == Visibility.Visible && HostList.IsKeyboardFocusWithin)
        {
            HostList.SelectAll();
        }
        else
        {
            ImageList.SelectAll();
        }
    }

    /// <summary>
    /// F5 and the Refresh command reload the host folder and rebuild the image tree as well as the
    /// image list.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        HostRefresh_Click(sender, e);
        RefreshImageList(rebuildTree: true);
    }

    /// <summary>
    /// Calls ExplorerIntegration.Install and reports either success or the exception's message.
    /// </summary>
    private void InstallExplorer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ExplorerIntegration.Install();
            Alert(L.T("Msg.ExplorerInstalled"), MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    private void RemoveExplorer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ExplorerIntegration.Remove();
            Alert(L.T("Msg.ExplorerRemoved"), MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Clears the recent-files list and rebuilds the menu, which then shows its disabled "empty"
    /// item.
    /// </summary>
    private void ClearRecent_Click(object sender, RoutedEventArgs e)
    {
        RecentFiles.Clear();
        BuildRecentMenu();
    }

    // ---- Filter and selection ----

    private void HostFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores text changes made while the window is being built.
        if (!_uiReady)
        {
            return;
        }
        ApplyHostFilter();
    }

    private void ImageFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }
        ApplyImageFilter();
    }

    /// <summary>
    /// Updates status counts and the preview when the host selection changes, after start-up only.
    /// </summary>
    private void HostList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }
        UpdateCounts();
        UpdatePreview();
    }

    /// <summary>
    /// Right-click handling shared with the image list; see SelectUnderCursor.
    /// </summary>
    private void HostList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        SelectUnderCursor(HostList, e);
    }

    private void ImageList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        SelectUnderCursor(ImageList, e);
    }

    /// <summary>
    /// Accepts image items dragged from the image pane (custom format) and ordinary file drops,
    /// both as copies.
    /// </summary>
    private void HostList_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(HostFileOps.ImagePathsFormat) || e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// An image-item drop extracts those entries into the current host folder. A file drop copies
    /// the files into it. With no current folder, neither does anything.
    /// </summary>
    private void HostList_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetDataPresent(HostFileOps.ImagePathsFormat)
            && e.Data.GetData(HostFileOps.ImagePathsFormat) is string[] imagePaths)
        {
            // ExtractPathsTo returns at once when _hostPath is empty, that is, while the pane
            // lists drives.
            ExtractPathsTo(imagePaths, _hostPath);
            return;
        }
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files
            || files.Length == 0
            || string.IsNullOrEmpty(_hostPath))
        {
            return;
        }
        try
        {
            HostFileOps.CopySourcesInto(_hostPath, files);
            LoadHost(_hostPath);
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only file drops are accepted here. The custom format used when dragging out of the image
    /// pane is refused, so image items cannot be dropped back onto their own list.
    /// </summary>
    private void ImageList_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void ImageList_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return;
        }
        e.Handled = true;
        AddHostFilesToImage(files);
    }

    private void ImagePaste_Click(object sender, RoutedEventArgs e) => AddHostFilesToImage(HostFileOps.ClipboardFiles());

    /// <summary>
    /// Adds existing host files and folders under the current image folder, all in one MutateImage
    /// call, so a single undo reverts the whole batch. Paths that exist neither as file nor folder
    /// are dropped first.
    /// </summary>
    private void AddHostFilesToImage(IEnumerable<string> files)
    {
        var paths = files.Where(item => File.Exists(item) || Directory.Exists(item)).ToArray();
        if (paths.Length == 0)
        {
            return;
        }
        MutateImage(() =>
        {
            foreach (var path in paths)
            {
                // A trailing separator is trimmed before the name is taken, so "D:\data\" is added
                // as "data" rather than as an empty name.
                _composition!.Add(path, ImagePaths.Combine(_imagePath, Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar))));
            }
        });
    }

    // Dragging from host -> image pane.
    private Point _hostDragStart;

    /// <summary>
    /// Records where a press started, so MouseMove can tell a drag from a click.
    /// </summary>
    private void HostList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _hostDragStart = e.GetPosition(null);

    /// <summary>
    /// Starts a file-drop drag of the selected host items once the pointer has moved 12 pixels,
    /// counting X and Y distances together, from the press point while the left button is held.
    /// </summary>
    private void HostList_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || HostList.SelectedItems.Count == 0)
        {
            return;
        }
        var diff = e.GetPosition(null) - _hostDragStart;
        // Example: a move of (5, 8) sums to 13, so the drag starts; a move of (5, 6) sums to 11,
        // so it does not.
        if (Math.Abs(diff.X) + Math.Abs(diff.Y) < 12)
        {
            return;
        }
        // Only paths that still exist are offered; if none remain, no drag starts.
        var paths = SelectedHostPaths().Where(path => File.Exists(path) || Directory.Exists(path)).ToArray();
        if (paths.Length == 0)
        {
            return;
        }
        var data = new DataObject(DataFormats.FileDrop, paths);
        DragDrop.DoDragDrop(HostList, data, DragDropEffects.Copy);
    }

    private Point _imageDragStart;

    private void ImageList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => _imageDragStart = e.GetPosition(null);

    /// <summary>
    /// Starts a drag of the selected image entries. They travel as image paths in
    /// HostFileOps.ImagePathsFormat, which HostList_Drop turns into an extraction.
    /// </summary>
    private void ImageList_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || SelectedImageRows().Count == 0)
        {
            return;
        }
        var diff = e.GetPosition(null) - _imageDragStart;
        if (Math.Abs(diff.X) + Math.Abs(diff.Y) < 12)
        {
            return;
        }
        var paths = SelectedImageRows().Select(row => row.FullPath).ToArray();
        var data = new DataObject();
        data.SetData(HostFileOps.ImagePathsFormat, paths);
        DragDrop.DoDragDrop(ImageList, data, DragDropEffects.Copy);
    }

    /// <summary>
    /// Window-wide keyboard shortcuts. Each command goes to the host pane when it is visible and
    /// the host list, host tree or host path box has focus, and to the image pane otherwise.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While a path or filter box has focus, keys such as Delete, Back and Ctrl+A keep their
        // text-editing meaning.
        if (IsEditingText())
        {
            return;
        }
        var hostFocused = HostPane?.Visibility == Visibility.Visible
                          && (HostList.IsKeyboardFocusWithin || HostTree.IsKeyboardFocusWithin || HostPathBox.IsKeyboardFocusWithin);
        switch (e.Key)
        {
            case Key.Delete:
                if (hostFocused)
                {
                    HostDelete_Click(sender, e);
                }
                else
                {
                    RemoveFromImage_Click(sender, e);
                }
                e.Handled = true;
                break;
            case Key.A when Keyboard.Modifiers == ModifierKeys.Control:
                if (hostFocused)
                {
                    HostList.SelectAll();
                }
                else
                {
                    ImageList.SelectAll();
                }
                e.Handled = true;
                break;
            case Key.C when Keyboard.Modifiers == ModifierKeys.Control:
                if (hostFocused)
                {
                    HostCopy_Click(sender, e);
                }
                else
                {
                    ImageCopy_Click(sender, e);
                }
                e.Handled = true;
                break;
            case Key.F when Keyboard.Modifiers == ModifierKeys.Control:
                Find_Click(sender, e);
                e.Handled = true;
                break;
            // This guarded Enter case has to sit above the unguarded Enter case below, which would
            // otherwise take every Enter.
            case Key.Enter when Keyboard.Modifiers == ModifierKeys.Alt:
                if (hostFocused)
                {
                    HostProperties_Click(sender, e);
                }
                else
                {
                    ImageProperties_Click(sender, e);
                }
                e.Handled = true;
                break;
            case Key.Enter:
                if (hostFocused)
                {
                    HostOpenSelected();
                }
                else
                {
                    ImageOpenSelected();
                }
                e.Handled = true;
                break;
            case Key.Back:
                if (hostFocused)
                {
                    HostUp_Click(sender, e);
                }
                else
                {
                    ImageUp_Click(sender, e);
                }
                e.Handled = true;
                break;
            // In the image pane, Ctrl+X removes the selection from the composition and does not
            // put anything on the clipboard.
            case Key.X when Keyboard.Modifiers == ModifierKeys.Control:
                if (hostFocused)
                {
                    HostCut_Click(sender, e);
                }
                else
                {
                    RemoveFromImage_Click(sender, e);
                }
                e.Handled = true;
                break;
            case Key.V when Keyboard.Modifiers == ModifierKeys.Control:
                if (hostFocused)
                {
                    HostPaste_Click(sender, e);
                }
                else
                {
                    ImagePaste_Click(sender, e);
                }
                e.Handled = true;
                break;
            case Key.L when Keyboard.Modifiers == ModifierKeys.Control:
                if (hostFocused)
                {
                    HostPathBox.Focus();
                }
                else
                {
                    ImagePathBox.Focus();
                }
                e.Handled = true;
                break;
            case Key.N when Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift):
                NewFolder_Click(sender, e);
                e.Handled = true;
                break;
            case Key.N when Keyboard.Modifiers == ModifierKeys.Control:
                NewImage_Click(sender, e);
                e.Handled = true;
                break;
            case Key.W when Keyboard.Modifiers == ModifierKeys.Control:
                CloseImage_Click(sender, e);
                e.Handled = true;
                break;
            case Key.S when Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift):
                SaveAs_Click(sender, e);
                e.Handled = true;
                break;
            case Key.S when Keyboard.Modifiers == ModifierKeys.Control:
                Save_Click(sender, e);
                e.Handled = true;
                break;
            case Key.Z when Keyboard.Modifiers == ModifierKeys.Control:
                Undo_Click(sender, e);
                e.Handled = true;
                break;
            case Key.Y when Keyboard.Modifiers == ModifierKeys.Control:
                Redo_Click(sender, e);
                e.Handled = true;
                break;
            case Key.F2:
                if (hostFocused)
                {
                    HostRename_Click(sender, e);
                }
                else
                {
                    ImageRename_Click(sender, e);
                }
                e.Handled = true;
                break;
            case Key.F5:
                Refresh_Click(sender, e);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Opens the selected host row. A search result file jumps to its folder, a folder or ".." row
    /// navigates into it, a registered image opens in the image pane, and any other file goes to
    /// HostFileOps.ShellOpen.
    /// </summary>
    private void HostOpenSelected()
    {
        if (HostList.SelectedItem is not FileRow row)
        {
            return;
        }
        // Opening a file found by recursive search clears the filter and the recursive box before
        // loading the folder that holds it, so the plain listing of that folder is shown.
        if (row.IsSearchResult && !row.IsDirectory)
        {
            var folder = Path.GetDirectoryName(row.FullPath);
            if (!string.IsNullOrEmpty(folder))
            {
                HostFilterBox.Text = "";
                HostRecursiveBox.IsChecked = false;
                LoadHost(folder);
            }
            return;
        }
        if (row.IsParent || row.IsDirectory)
        {
            LoadHost(row.FullPath);
            return;
        }
        if (_registry.FindForPath(row.FullPath) is not null)
        {
            OpenImage(row.FullPath);
            return;
        }
        try
        {
            HostFileOps.ShellOpen(row.FullPath);
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the selected image row. A search result jumps to its folder, a folder navigates into
    /// it, and a file is extracted to a new temporary folder and then opened with the shell once
    /// the job succeeds.
    /// </summary>
    private void ImageOpenSelected()
    {
        if (ImageList.SelectedItem is not FileRow row)
        {
            return;
        }
        if (row.IsSearchResult && !row.IsDirectory)
        {
            ImageFilterBox.Text = "";
            ImageRecursiveBox.IsChecked = false;
            NavigateImage(ImagePaths.GetParent(row.FullPath));
            return;
        }
        if (row.IsParent || row.IsDirectory)
        {
            NavigateImage(row.FullPath);
            return;
        }
        var entry = FindImage(row.FullPath);
        if (entry is null)
        {
            return;
        }
        var folder = Path.Combine(Path.GetTempPath(), "RendaZo", "open", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The extracted file keeps its image name, so the shell picks the handler from its
        // extension.
        var target = Path.Combine(folder, row.Name);
        RunJob(L.T("Job.Extract"), job =>
        {
            using var stream = entry.OpenRead();
            // The copy is told the entry's size so the job can report progress while copying.
            StreamCopy.CopyToFile(stream, target, entry.Size, job, JobMessages.Extracting(entry.FullPath));
        }, () =>
        {
            HostFileOps.ShellOpen(target);
        });
    }

    /// <summary>
    /// Extracts a whole image file into a folder named after it beside it. Example:
    /// "D:\isos\disk.iso" becomes "D:\isos\disk".
    /// </summary>
    private void ExtractImageHere(string imagePath)
    {
        var dest = Path.Combine(Path.GetDirectoryName(imagePath) ?? "", Path.GetFileNameWithoutExtension(imagePath));
        Directory.CreateDirectory(dest);
        RunJob(L.T("Job.Extract"), job =>
        {
            // The job opens its own session for the image and disposes it afterwards, so the image
            // currently open in the window is not used or changed.
            using var session = _registry.Require(imagePath).Open(imagePath);
            session.Extract("/", dest, job);
        }, () =>
        {
            LoadHost(dest);
        });
    }

    /// <summary>
    /// Extracts the selected image rows, without the ".." row, to dest. An empty selection extracts
    /// the current folder; see ExtractPathsTo.
    /// </summary>
    private void ExtractSelectedTo(string dest)
    {
        if (_session is null && _composition is null)
        {
            return;
        }
        var sources = SelectedImageRows().Select(row => row.FullPath).ToArray();
        ExtractPathsTo(sources, dest);
    }

    /// <summary>
    /// Extracts the given image entries into dest as a job. It needs some image content and a
    /// non-blank destination, and blank paths in the list are dropped.
    /// </summary>
    private void ExtractPathsTo(IEnumerable<string> imagePaths, string dest)
    {
        if ((_session is null && _composition is null) || string.IsNullOrWhiteSpace(dest))
        {
            return;
        }
        var paths = imagePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        RunJob(L.T("Job.Extract"), job =>
        {
            // With no paths left, the current image folder itself is extracted, or the root when
            // the current folder no longer resolves.
            if (paths.Length == 0)
            {
                var current = FindImage(_imagePath) ?? ImageRoot;
                current?.ExtractEntry(dest, job);
                return;
            }
            foreach (var source in paths)
            {
                var entry = FindImage(source);
                if (entry is null)
                {
                    continue;
                }
                entry.ExtractEntry(dest, job);
            }
        }, () =>
        {
            // On success, the host list reloads only when dest is the folder it shows. While the
            // pane lists drives, dest is compared with itself, so the list reloads.
            if (string.Equals(Path.GetFullPath(dest), string.IsNullOrEmpty(_hostPath) ? dest : Path.GetFullPath(_hostPath), StringComparison.OrdinalIgnoreCase))
            {
                LoadHost(_hostPath);
            }
        });
    }

    // ---- Explorer menu document management ----
    private void EnsureComposition()
    {
        if (_composition is not null)
        {
            return;
        }
        _composition = new ImageComposition(_session);
    }

    /// <summary>
    /// Rebuilds the recent-files menu from RecentFiles.List. Each item's handler captures its own
    /// path, because the foreach variable is fresh on each pass.
    /// </summary>
    private void BuildRecentMenu()
    {
        RecentMenu.Items.Clear();
        var recent = RecentFiles.List();
        if (recent.Count == 0)
        {
            RecentMenu.Items.Add(new MenuItem { Header = L.T("Menu.RecentEmpty"), IsEnabled = false });
            return;
        }
        foreach (var path in recent)
        {
            var item = new MenuItem { Header = path, Tag = path };
            item.Click += (_, _) => OpenImage(path);
            RecentMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// Refreshes every count, size, bootable and capacity readout. Each control is null-checked
    /// because this can run before or while the window's controls are created.
    /// </summary>
    private void UpdateCounts()
    {
        if (ImageList is null)
        {
            return;
        }
        if (HostCountText is not null && HostList is not null)
        {
            HostCountText.Text = FormatCounts(HostList);
        }
        if (ImageCountText is not null)
        {
            ImageCountText.Text = FormatCounts(ImageList);
        }
        var selected = ImageList.SelectedItems.Cast<FileRow>().Where(row => !row.IsParent).ToList();
        var total = ImageList.Items.Cast<FileRow>().Count(row => !row.IsParent);
        var selectedBytes = selected.Where(row => !row.IsDirectory).Sum(row => row.SizeBytes);
        // An opened image reports its own size. A composition without a session sums the file
        // sizes of the rows currently listed.
        var imageBytes = _session?.Info.ImageSize ?? _imageRows.Where(row => !row.IsParent && !row.IsDirectory).Sum(row => row.SizeBytes);
        if (StatusTotalText is not null)
        {
            StatusTotalText.Text = L.F("Status.TotalObjects", total, FormatStatusSize(imageBytes));
        }
        if (StatusSelectText is not null)
        {
            StatusSelectText.Text = L.F("Status.SelectedObjects", selected.Count, FormatStatusSize(selectedBytes));
        }
        if (BootText is not null)
        {
            // The image counts as bootable when the opened image reports El Torito or the
            // composition has a boot image path set.
            BootText.Text = (_session?.Info.HasElTorito ?? false) || !string.IsNullOrWhiteSpace(_composition?.BootImagePath)
                ? L.T("Status.Bootable")
                : L.T("Status.NotBootable");
        }
        if (CapacityText is not null)
        {
            var mediaBytes = MediaBytes(AppSettings.Current.MediaId);
            // Example: 350,000,000 bytes against the default media value of 734,003,200 gives
            // about 47.7 percent. The figure is capped at 100, and a media size of zero or less
            // shows 0.
            var percent = mediaBytes <= 0 ? 0 : Math.Min(100, imageBytes * 100.0 / mediaBytes);
            CapacityText.Text = L.F("Status.Capacity", FileRow.FormatSize(imageBytes), percent);
            if (CapacityProgress is not null)
            {
                CapacityProgress.Value = percent;
            }
        }
        if (DeleteToolButton is not null)
        {
            DeleteToolButton.IsEnabled = selected.Count > 0;
        }
    }

    /// <summary>
    /// Shows the short size followed by the exact byte count with group separators, for example
    /// "... (1,234,567 ...)" in an English culture.
    /// </summary>
    private static string FormatStatusSize(long bytes) => $"{FileRow.FormatSize(bytes)} ({bytes:N0} {L.T("Tools.Bytes")})";

    /// <summary>
    /// Counts rows other than ".." in the list's view (after filtering) and sums the sizes of
    /// selected files, ignoring folders.
    /// </summary>
    private static string FormatCounts(ListView list)
    {
        var selected = list.SelectedItems.Cast<FileRow>().Where(row => !row.IsParent).ToList();
        var total = list.Items.Cast<FileRow>().Count(row => !row.IsParent);
        var bytes = selected.Where(row => !row.IsDirectory).Sum(row => row.SizeBytes);
        return L.F("Status.Counts", total, selected.Count, FileRow.FormatSize(bytes));
    }

    /// <summary>
    /// Filters a pane's default collection view by a name substring, ignoring case. The ".." row
    /// always passes, so the user can still go up, and a blank query removes the filter.
    /// </summary>
    private void ApplyFilter(ListView list, ObservableCollection<FileRow> rows, string text)
    {
        var view = CollectionViewSource.GetDefaultView(rows);
        var query = text.Trim();
        view.Filter = string.IsNullOrEmpty(query)
            ? null
            : item => item is FileRow row && (row.IsParent || row.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
        list.Items.Refresh();
        UpdateCounts();
    }

    /// <summary>
    /// True while one of the four text boxes has focus; Window_PreviewKeyDown then leaves keys
    /// alone.
    /// </summary>
    private bool IsEditingText() => HostPathBox.IsKeyboardFocusWithin || ImagePathBox.IsKeyboardFocusWithin
                                    || HostFilterBox.IsKeyboardFocusWithin || ImageFilterBox.IsKeyboardFocusWithin;

    private static void SetEnabled(MenuItem item, bool enabled) => item.IsEnabled = enabled;

    /// <summary>
    /// Swaps selected and unselected rows in the list's view. The ".." row is never selected by
    /// this.
    /// </summary>
    private static void Invert(ListView list)
    {
        var selected = list.SelectedItems.Cast<FileRow>().Where(row => !row.IsParent).ToHashSet();
        list.SelectedItems.Clear();
        foreach (var row in list.Items.Cast<FileRow>().Where(row => !row.IsParent))
        {
            if (!selected.Contains(row))
            {
                list.SelectedItems.Add(row);
            }
        }
    }

    /// <summary>
    /// Right-clicking an unselected row makes it the only selection, so the context menu acts on
    /// it. Right-clicking a row that is already selected keeps a multi-selection, and clicking
    /// outside any row changes nothing.
    /// </summary>
    private static void SelectUnderCursor(ListView list, MouseButtonEventArgs e)
    {
        var container = FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject);
        if (container is null || container.IsSelected)
        {
            return;
        }
        list.SelectedItems.Clear();
        container.IsSelected = true;
    }

    /// <summary>
    /// Walks up the visual tree from the element that was hit, and returns the first T it finds, or
    /// null at the top.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    // ---- File menu ----
    private void NewImage_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmProceed(AfterSaveAction.NewImage))
        {
            return;
        }
        NewImageCore();
    }

    /// <summary>
    /// Closes the image the same way. When the user chooses to save first, FinishImageWrite
    /// performs the close after the write.
    /// </summary>
    private void CloseImage_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmProceed(AfterSaveAction.CloseImage))
        {
            return;
        }
        CloseImageCore();
    }

    /// <summary>
    /// Routes Cut by focus: in the image list it removes items from the composition, anywhere else
    /// it cuts host files.
    /// </summary>
    private void EditCut_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.IsKeyboardFocusWithin)
        {
            RemoveFromImage_Click(sender, e);
        }
        else
        {
            HostCut_Click(sender, e);
        }
    }

    private void EditCopy_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.IsKeyboardFocusWithin)
        {
            ImageCopy_Click(sender, e);
        }
        else
        {
            HostCopy_Click(sender, e);
        }
    }

    /// <summary>
    /// Pastes into the host folder only when the host pane is visible and the host list has focus;
    /// otherwise it adds clipboard files to the image.
    /// </summary>
    private void EditPaste_Click(object sender, RoutedEventArgs e)
    {
        if (HostPane?.Visibility == Visibility.Visible && HostList.IsKeyboardFocusWithin)
        {
            HostPaste_Click(sender, e);
            return;
        }
        ImagePaste_Click(sender, e);
    }

    /// <summary>
    /// With image content present, opens the search dialog and runs its query over the image.
    /// Without image content, Find just focuses the host filter box.
    /// </summary>
    private void Find_Click(object sender, RoutedEventArgs e)
    {
        if (ImageRoot is not null)
        {
            var dialog = new SearchImageWindow { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                // The filter boxes are set first so the pane shows the query.
                // SearchImageInOpenImage then cancels any search that setting them started,
                // through the shared token source.
                ImageRecursiveBox.IsChecked = dialog.Recursive;
                ImageFilterBox.Text = dialog.NameQuery;
                SearchImageInOpenImage(new ImageSearchQuery(
                    dialog.NameQuery,
                    dialog.TextQuery,
                    dialog.Before,
                    dialog.After,
                    dialog.Recursive,
                    dialog.LookIn));
            }
            return;
        }
        HostFilterBox.Focus();
        HostFilterBox.SelectAll();
    }

    /// <summary>
    /// Creates a host folder when the visible host list or tree has focus, and an image folder
    /// otherwise.
    /// </summary>
    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (HostPane?.Visibility == Visibility.Visible && (HostList.IsKeyboardFocusWithin || HostTree.IsKeyboardFocusWithin))
        {
            HostNewFolder_Click(sender, e);
            return;
        }
        ImageNewFolder_Click(sender, e);
    }

    private void HostInvert_Click(object sender, RoutedEventArgs e) => Invert(HostList);

    private void ImageInvert_Click(object sender, RoutedEventArgs e) => Invert(ImageList);

    private void HostHeader_Click(object sender, RoutedEventArgs e) => HeaderClick(e, ref _hostSortKey, ref _hostSortDir, _hostRows);

    private void ImageHeader_Click(object sender, RoutedEventArgs e) => HeaderClick(e, ref _imageSortKey, ref _imageSortDir, _imageRows);

    /// <summary>
    /// Sorts a pane by the clicked column. A second click on the same column flips the direction; a
    /// new column starts ascending. The key and direction are passed by ref so each pane keeps its
    /// own.
    /// </summary>
    private void HeaderClick(RoutedEventArgs e, ref string sortKey, ref ListSortDirection sortDir, ObservableCollection<FileRow> rows)
    {
        // Clicks that do not land on a column header, such as the padding header after the last
        // column, are ignored.
        if (e.OriginalSource is not GridViewColumnHeader { Column: { } column })
        {
            return;
        }
        var key = SortKeyFor(column);
        if (sortKey == key)
        {
            sortDir = sortDir == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }
        else
        {
            sortKey = key;
            sortDir = ListSortDirection.Ascending;
        }
        ApplyListSort(rows, sortKey, sortDir);
    }

    /// <summary>
    /// Maps a column's bound display text to the property to sort by, so sizes sort by bytes and
    /// dates by ticks rather than by their formatted strings. A column without a simple binding
    /// sorts by name.
    /// </summary>
    private static string SortKeyFor(GridViewColumn column) => column.DisplayMemberBinding is Binding { Path.Path: { } path }
        ? path switch
        {
            "Kind" => "Kind",
            "SizeText" => "SizeBytes",
            "ModifiedText" => "SortModified",
            _ => path
        }
        : "Name";

    /// <summary>
    /// Replaces the view's sort: ".." first, then folders before files, then the chosen key.
    /// </summary>
    private static void ApplyListSort(ObservableCollection<FileRow> rows, string key, ListSortDirection direction)
    {
        var view = CollectionViewSource.GetDefaultView(rows);
        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(new SortDescription(nameof(FileRow.IsParent), ListSortDirection.Descending));
        view.SortDescriptions.Add(new SortDescription(nameof(FileRow.IsDirectory), ListSortDirection.Descending));
        view.SortDescriptions.Add(new SortDescription(key, direction));
    }

    /// <summary>
    /// Navigates the host list when the user picks a tree node. Selection made by SyncHostTree and
    /// a node whose path is "\0" are skipped.
    /// </summary>
    private void HostTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        if (_ignoreHostTree || e.NewValue is not FolderNode node || node.FullPath == "\0")
        {
            return;
        }
        // Picking the folder that is already shown does not reload it. An empty path, the drive
        // list, is compared separately.
        if (string.Equals(node.FullPath, _hostPath, StringComparison.OrdinalIgnoreCase)
            || (node.FullPath.Length == 0 && _hostPath.Length == 0))
        {
            return;
        }
        LoadHost(node.FullPath);
    }

    private void ImageTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        if (_ignoreImageTree || e.NewValue is not FolderNode { IsPlaceholder: false } node)
        {
            return;
        }
        if (ImagePaths.Equals(node.FullPath, _imagePath))
        {
            return;
        }
        NavigateImage(node.FullPath);
    }

    /// <summary>
    /// Rebuilds the host tree with a single root node, expands it, and then selects the current
    /// folder.
    /// </summary>
    private void RebuildHostTree()
    {
        var root = FolderNode.HostRoot(L.T("Pane.Computer"));
        root.LoadHostChildren();
        root.IsExpanded = true;
        HostTree.ItemsSource = new ObservableCollection<FolderNode> { root };
        SyncHostTree(_hostPath);
    }

    /// <summary>
    /// Rebuilds the image tree from ImageRoot while keeping which folders were expanded. Expansion
    /// is recorded by path, ignoring case, from the old nodes and applied to the new ones.
    /// </summary>
    private void RebuildImageTree()
    {
        var expanded = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (ImageTree.ItemsSource is IEnumerable<FolderNode> roots)
        {
            foreach (var node in roots)
            {
                node.CaptureExpanded(expanded);
            }
        }

        // Building and selecting nodes fires SelectedItemChanged; this flag stops that from
        // navigating until the finally block clears it.
        _ignoreImageTree = true;
        try
        {
            if (ImageRoot is null)
            {
                ImageTree.ItemsSource = null;
                return;
            }
            // The root label comes from the composition's label, then the image's label, then the
            // image file name.
            var volume = _composition?.VolumeLabel
                         ?? _session?.Info.VolumeLabel
                         ?? Path.GetFileName(_session?.SourcePath ?? "")
                         ?? L.T("Pane.Image");
            var root = FolderNode.ImageFolder(ImageRoot, volume);
            root.LoadImageChildren();
            root.RestoreExpanded(expanded);
            root.IsExpanded = true;
            ImageTree.ItemsSource = new ObservableCollection<FolderNode> { root };
            SyncImageTree(_imagePath);
        }
        finally
        {
            _ignoreImageTree = false;
        }
    }

    /// <summary>
    /// Selects the node for path in the host tree without letting the selection event reload the
    /// list. The tree is expanded down to the folder on the way.
    /// </summary>
    private void SyncHostTree(string path)
    {
        if (HostTree.ItemsSource is not IEnumerable<FolderNode> roots)
        {
            return;
        }
        _ignoreHostTree = true;
        try
        {
            foreach (var root in roots)
            {
                root.ClearSelection();
            }
            var node = ExpandHostTo(path, roots);
            if (node is not null)
            {
                node.IsSelected = true;
            }
        }
        finally
        {
            _ignoreHostTree = false;
        }
    }

    /// <summary>
    /// Selects the image-tree node for path. When the path no longer exists, the nearest existing
    /// ancestor is selected instead.
    /// </summary>
    private void SyncImageTree(string path)
    {
        if (ImageTree.ItemsSource is not IEnumerable<FolderNode> roots)
        {
            return;
        }
        _ignoreImageTree = true;
        try
        {
            foreach (var root in roots)
            {
                root.ClearSelection();
            }
            foreach (var root in roots)
            {
                var node = ExpandImageTo(path, root);
                node.IsSelected = true;
            }
        }
        finally
        {
            _ignoreImageTree = false;
        }
    }

    /// <summary>
    /// Expands the host tree down to path and returns the deepest node reached. An empty path
    /// returns the root, and a path under no listed child also returns the root.
    /// </summary>
    private static FolderNode? ExpandHostTo(string path, IEnumerable<FolderNode> roots)
    {
        var root = roots.FirstOrDefault();
        if (root is null)
        {
            return null;
        }
        root.LoadHostChildren();
        root.IsExpanded = true;
        if (string.IsNullOrEmpty(path))
        {
            return root;
        }
        var full = Path.GetFullPath(path);
        // The child that matches is the drive the path lies on. Example: for "C:\Data\Work", the
        // child "C:\" trimmed to "C:" plus "\" is a prefix of the path.
        var child = root.Children.FirstOrDefault(item => full.StartsWith(item.FullPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                                                         || string.Equals(full.TrimEnd('\\'), item.FullPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        if (child is null)
        {
            return root;
        }
        child.LoadHostChildren();
        child.IsExpanded = true;
        var node = child;
        // The rest of the path after the drive is split into folder names, here "Data" and "Work",
        // and each one is matched among the loaded children, ignoring case. The walk stops at the
        // first missing one.
        var relative = full[child.FullPath.TrimEnd('\\').Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in relative)
        {
            node.LoadHostChildren();
            node.IsExpanded = true;
            var next = node.Children.FirstOrDefault(item => item.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (next is null)
            {
                break;
            }
            node = next;
        }
        node.LoadHostChildren();
        node.IsExpanded = true;
        return node;
    }

    /// <summary>
    /// Expands the image tree along path and returns the deepest node that exists. Example:
    /// "/boot/grub" walks the names "boot" then "grub", skipping placeholder nodes, and stops early
    /// at the first missing name.
    /// </summary>
    private static FolderNode ExpandImageTo(string path, FolderNode root)
    {
        root.LoadImageChildren();
        root.IsExpanded = true;
        if (ImagePaths.Equals(path, "/") || ImagePaths.Equals(path, root.FullPath))
        {
            return root;
        }
        var node = root;
        var parts = ImagePaths.Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            node.LoadImageChildren();
            node.IsExpanded = true;
            var next = node.Children.FirstOrDefault(item => !item.IsPlaceholder && item.Name.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (next is null)
            {
                return node;
            }
            node = next;
        }
        node.LoadImageChildren();
        node.IsExpanded = true;
        return node;
    }

    // ---- File menu ----
    private void OpenImage(string path, bool promptUnsaved = true)
    {
        if (promptUnsaved && !ConfirmProceed(AfterSaveAction.OpenImage, path))
        {
            return;
        }
        LoadImage(path);
    }

    /// <summary>
    /// Opens path with its registered format and replaces the session and composition only after
    /// the open succeeds. Every failure, including an unknown format, ends in an alert.
    /// </summary>
    private void LoadImage(string path)
    {
        // The open image stays open until the new one has opened, so a failed or cancelled open
        // leaves it as it was.
        var previous = _session;
        try
        {
            var format = _registry.Require(path);
            try
            {
                _session = format.Open(path);
            }
            catch (ImageFormatException ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                var prompt = new PasswordWindow { Owner = this };
                if (prompt.ShowDialog() != true)
                {
                    return;
                }
                // Only the Dsim format accepts a password on open; for any other format the
                // original exception is rethrown and reaches the outer alert.
                if (format is DsimImageFormat dsim)
                {
                    _session = dsim.Open(path, prompt.Password);
                }
                else
                {
                    throw;
                }
            }
            // The old session is disposed only now, after the new one is in place.
            previous?.Dispose();
            _composition = new ImageComposition(_session);
            _imagePath = "/";
            // Device paths for optical drives are not added to the recent list.
            if (!OpticalDevicePath.TryNormalize(path, out _, out _))
            {
                RecentFiles.Add(path);
            }
            BuildRecentMenu();
            ResetHistory();
            RefreshImageList(true);
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e) => BeginSave(forcePrompt: false);

    private void SaveAs_Click(object sender, RoutedEventArgs e) => BeginSave(forcePrompt: true);

    /// <summary>
    /// Starts writing the composition. When the current file's extension belongs to a format that
    /// can create images, and no prompt is forced, it saves in place; otherwise it asks for output
    /// options. It returns true as soon as the write job has started, and false when nothing was
    /// started.
    /// </summary>
    private bool BeginSave(bool forcePrompt = false)
    {
        if (_composition is null)
        {
            Alert(L.T("Msg.OpenOrCompose"), MessageBoxImage.Information);
            return false;
        }
        // An in-place save reuses the composition's own label and filesystem flags. Compression,
        // password, volume size and raw mode then take their defaults from RequestFromComposition.
        if (!forcePrompt && CanSaveInPlace())
        {
            return StartImageWrite(CurrentDocumentPath!, RequestFromComposition(), reloadWithoutPrompt: true);
        }
        var dialog = new CreateIsoWindow { Owner = this };
        dialog.VolumeLabel = _composition.VolumeLabel;
        dialog.OutputPath = SuggestSavePath();
        if (dialog.ShowDialog() != true)
        {
            return false;
        }
        var options = dialog.Capture();
        return StartImageWrite(options.OutputPath, RequestFromComposition(options), reloadWithoutPrompt: true);
    }

    /// <summary>
    /// True when some format that can create images claims the current file's extension, ignoring
    /// case.
    /// </summary>
    private bool CanSaveInPlace()
    {
        var path = CurrentDocumentPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        var extension = Path.GetExtension(path);
        return _registry.Formats.Any(format => format.CanCreate && format.Extensions.Any(item => item.Equals(extension, StringComparison.OrdinalIgnoreCase)));
    }

    private string? CurrentDocumentPath => _session?.SourcePath;

    /// <summary>
    /// Suggests where Save As writes. With no file or an optical device, it offers image.iso on the
    /// desktop. A file that can be saved in place keeps its path, and any other file keeps its path
    /// with the extension changed to .iso.
    /// </summary>
    private string SuggestSavePath()
    {
        var current = CurrentDocumentPath;
        var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "image.iso");
        if (string.IsNullOrWhiteSpace(current) || OpticalDevicePath.TryNormalize(current, out _, out _))
        {
            return desktop;
        }
        return CanSaveInPlace() ? current! : Path.ChangeExtension(current!, ".iso");
    }

    /// <summary>
    /// Builds the write request from the composition. Dialog options, when given, are first copied
    /// into the composition, so its label, Joliet, UDF and boot settings carry over to later
    /// in-place saves.
    /// </summary>
    private ImageCreateRequest RequestFromComposition(CreateIsoOptions? options = null)
    {
        if (options is not null)
        {
            _composition!.VolumeLabel = options.VolumeLabel;
            _composition.UseJoliet = options.UseJoliet;
            _composition.UseUdf = options.UseUdf;
            _composition.BootImagePath = options.BootImagePath;
        }
        return new ImageCreateRequest
        {
            VolumeLabel = _composition!.VolumeLabel,
            UseJoliet = _composition.UseJoliet,
            UseUdf = _composition.UseUdf,
            BootImagePath = _composition.BootImagePath,
            Compress = options?.Compress == true,
            Password = options?.Password,
            VolumeSize = options?.VolumeSize ?? 0,
            RawMode12352 = options?.RawMode12352 == true
        };
    }

    /// <summary>
    /// Writes an image to a staging file beside dest as a job. Only when the job succeeds is the
    /// staging file handed to FinishImageWrite, which swaps it into place. It always returns true,
    /// since failures surface through the job.
    /// </summary>
    private bool StartImageWrite(string dest, ImageCreateRequest request, string? jobName = null, bool reloadWithoutPrompt = true,
        IReadOnlyList<string>? collectHostSources = null)
    {
        dest = Path.GetFullPath(dest);
        var staging = ImageOutput.StagingPath(dest);
        // The composition is captured now, so the job writes the composition that was current when
        // the save began.
        var composition = _composition;
        RunJob(jobName ?? L.T("Job.SaveImage"), job =>
        {
            try
            {
                var items = request.Items;
                // Host sources, when given, are collected on the job thread, each placed at the
                // image root under its own name. Otherwise an empty item list falls back to the
                // whole composition tree.
                if (collectHostSources is { Count: > 0 })
                {
                    items = collectHostSources.SelectMany(path => HostDirectoryEntry.Collect(path,
                        "/" + Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)))).ToArray();
                }
                else if (items.Count == 0 && composition is not null)
                {
                    items = HostDirectoryEntry.Collect(composition.Root).ToArray();
                }
                // The creator is chosen from dest's extension, but the bytes go to the staging
                // file, so dest stays untouched until FinishImageWrite.
                _registry.RequireCreator(dest)
                    .Create(staging, new ImageCreateRequest
                    {
                        VolumeLabel = request.VolumeLabel,
                        UseJoliet = request.UseJoliet,
                        UseUdf = request.UseUdf,
                        BootImagePath = request.BootImagePath,
                        Compress = request.Compress,
                        Password = request.Password,
                        VolumeSize = request.VolumeSize,
                        RawMode12352 = request.RawMode12352,
                        Items = items
                    }, job);
            }
            catch
            {
                // A failed write deletes its partial staging file and rethrows, so RunJob reports
                // the error.
                ImageOutput.TryDelete(staging);
                throw;
            }
        }, () =>
        {
            // Each write finishes with its own destination and staging file, even when another
            // write started meanwhile.
            _saveDest = dest;
            _saveStaging = staging;
            _reloadWithoutPrompt = reloadWithoutPrompt;
            FinishImageWrite();
        });
        return true;
    }

    /// <summary>
    /// Finishes a successful write: it frees dest if it is the open image, replaces dest with the
    /// staging file, then reopens dest and performs any held after-save action. If the replace
    /// fails, the staging file is deleted and the held action is dropped.
    /// </summary>
    private void FinishImageWrite()
    {
        var dest = _saveDest;
        var staging = _saveStaging;
        _saveDest = _saveStaging = null;
        if (dest is null || staging is null)
        {
            return;
        }
        try
        {
            // The open session may hold the destination file, so it is disposed before the replace
            // when dest is the image being edited.
            ReleaseIfOpen(dest);
            ImageOutput.Replace(staging, dest);
        }
        catch (Exception ex)
        {
            ImageOutput.TryDelete(staging);
            Alert(ex.Message, MessageBoxImage.Error);
            ClearAfterSave();
            return;
        }
        // The pending values are copied and cleared before any reopen, so the OpenImage calls
        // below cannot see or reuse them.
        var afterSave = _afterSave;
        var openAfter = _openAfterSave;
        var reloadWithoutPrompt = _reloadWithoutPrompt;
        ClearAfterSave();

        // A save started by closing the window disposes the image and closes it. _allowClose stops
        // OnClosing from prompting or hiding to the tray again.
        if (afterSave == AfterSaveAction.CloseWindow)
        {
            _session?.Dispose();
            _session = null;
            _composition = null;
            _allowClose = true;
            Close();
            return;
        }
        // The written file is reopened. For Save and Save As this replaces the saved composition
        // without a prompt; for writes built from host files, the user is asked about unsaved
        // changes.
        OpenImage(dest, promptUnsaved: !reloadWithoutPrompt);
        switch (afterSave)
        {
            case AfterSaveAction.CloseImage:
                CloseImageCore();
                break;
            case AfterSaveAction.NewImage:
                NewImageCore();
                break;
            case AfterSaveAction.OpenImage:
                // The held open is skipped when it names the file just written, which is already
                // open.
                if (openAfter is not null && !ImageOutput.SamePath(openAfter, dest))
                {
                    OpenImage(openAfter, promptUnsaved: false);
                }
                break;
        }
    }

    /// <summary>
    /// Disposes the session and drops the composition only when dest is the session's own source
    /// path.
    /// </summary>
    private void ReleaseIfOpen(string dest)
    {
        if (!ImageOutput.SamePath(_session?.SourcePath, dest))
        {
            return;
        }
        _session?.Dispose();
        _session = null;
        _composition = null;
    }

    private void ClearAfterSave()
    {
        _afterSave = AfterSaveAction.None;
        _openAfterSave = null;
        _reloadWithoutPrompt = false;
    }

    /// <summary>
    /// Decides whether an action that would drop the composition may go ahead. With no pending
    /// changes it returns true. Discard returns true, and cancel returns false.
    /// </summary>
    private bool ConfirmProceed(AfterSaveAction afterSave = AfterSaveAction.None, string? openPath = null)
    {
        if (_composition is null || !_composition.HasPendingChanges)
        {
            return true;
        }
        var choice = ConfirmSaveWindow.Ask(this);
        // Save stores the action and path, starts the save and returns false, so the caller stops;
        // FinishImageWrite later performs the action. If the save never starts, the stored action
        // is cleared.
        if (choice == UnsavedChoice.Save)
        {
            _afterSave = afterSave;
            _openAfterSave = openPath;
            if (!BeginSave())
            {
                ClearAfterSave();
            }
            return false;
        }
        if (choice == UnsavedChoice.Discard)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces whatever is open with an empty composition. Joliet, UDF and the volume label come
    /// from the settings, and a blank label falls back to the current date in MM_dd_yyyy form.
    /// </summary>
    private void NewImageCore()
    {
        _session?.Dispose();
        _session = null;
        _composition = new ImageComposition(null)
        {
            UseJoliet = AppSettings.Current.UseJoliet,
            UseUdf = AppSettings.Current.UseUdf,
            VolumeLabel = string.IsNullOrWhiteSpace(AppSettings.Current.VolumeText)
                ? DateTime.Now.ToString("MM_dd_yyyy")
                : AppSettings.Current.VolumeText.Trim()
        };
        _imagePath = "/";
        ResetHistory();
        RefreshImageList(true);
    }

    /// <summary>
    /// Disposes the image, clears the composition and history, and shows the empty image pane.
    /// </summary>
    private void CloseImageCore()
    {
        _session?.Dispose();
        _session = null;
        _composition = null;
        _imagePath = "/";
        ResetHistory();
        RefreshImageList(true);
    }

    private MessageBoxResult Confirm(string message) =>
        MessageBox.Show(this, message, L.T("App.Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning);

    /// <summary>
    /// Lets the user pick an optical drive and opens it as a device path. Example: a drive letter
    /// "E:\" becomes "\\.\E:".
    /// </summary>
    private void OpenOptical_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var id = PickItemWindow.Ask(this, L.T("Menu.OpenOptical"), _burner.ListDrives().Select(d => (d.Id, d.Name)));
            if (id is null)
            {
                return;
            }
            var letter = _burner.GetVolumeLetter(id);
            OpenImage(@"\\.\" + letter.TrimEnd('\\'));
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens a physical disk chosen from a list labelled with name and size. Failures add a note
    /// about needing administrator rights.
    /// </summary>
    private void OpenDrive_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var id = PickItemWindow.Ask(this, L.T("Menu.OpenDrive"), PhysicalDisks.List().Select(d => (d.Path, d.Name + "  " + FileRow.FormatSize(d.Size))));
            if (id is not null)
            {
                OpenImage(id);
            }
        }
        catch (Exception ex)
        {
            Alert(ex.Message + Environment.NewLine + L.T("Msg.NeedAdmin"), MessageBoxImage.Error);
        }
    }

    // ---- Explorer menu documents ----

    private void ImageDoc_Click(object sender, RoutedEventArgs e)
    {
        if (_composition is null && _session is null)
        {
            Alert(L.T("Msg.NeedImage"), MessageBoxImage.Information);
            return;
        }
        new ImageDocWindow(_composition, _session?.Info, _session?.SourcePath) { Owner = this }.ShowDialog();
        RefreshImageList();
        UpdateTitle();
    }

    /// <summary>
    /// Starts a new image and then sets data-disc filesystem flags. A change of composition
    /// reference shows that a new image really was created; a cancel or a deferred save leaves the
    /// reference unchanged and the flags alone.
    /// </summary>
    private void NewData_Click(object sender, RoutedEventArgs e)
    {
        var previous = _composition;
        NewImage_Click(sender, e);
        if (_composition is not null && !ReferenceEquals(_composition, previous))
        {
            _composition.UseJoliet = true;
            _composition.UseUdf = false;
        }
    }

    private void NewUdf_Click(object sender, RoutedEventArgs e)
    {
        var previous = _composition;
        NewImage_Click(sender, e);
        if (_composition is not null && !ReferenceEquals(_composition, previous))
        {
            _composition.UseUdf = true;
            _composition.UseJoliet = true;
        }
    }

    private void NewAudio_Click(object sender, RoutedEventArgs e)
    {
        Alert(L.T("Msg.AudioCd"), MessageBoxImage.Information);
        NewData_Click(sender, e);
    }

    private void NewMp3_Click(object sender, RoutedEventArgs e) => NewData_Click(sender, e);

    private void NewVcd_Click(object sender, RoutedEventArgs e)
    {
        Alert(L.T("Msg.Vcd"), MessageBoxImage.Information);
        NewData_Click(sender, e);
    }

    /// <summary>
    /// Applies every setting that the settings window can change, but only when the window returns
    /// true.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (new SettingsWindow { Owner = this }.ShowDialog() == true)
        {
            ApplyChrome();
            ApplyVirtualDrive();
            _tray?.Apply();
            BuildRecentMenu();
        }
    }

    private void ThemeNone_Click(object sender, RoutedEventArgs e) => SetTheme("none");

    private void ThemeSilver_Click(object sender, RoutedEventArgs e) => SetTheme("silver");

    private void ThemeBlue_Click(object sender, RoutedEventArgs e) => SetTheme("blue");

    private void ThemeDark_Click(object sender, RoutedEventArgs e) => SetTheme("dark");

    /// <summary>
    /// Saves the chosen theme before applying it, so it is used again on the next start.
    /// </summary>
    private void SetTheme(string theme)
    {
        AppSettings.Current.Theme = theme;
        AppSettings.Current.Save();
        UiTheme.Apply(this, theme);
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    // ---- Advanced menu (sector editor, compress, floppy) ----

    private void SectorEdit_Click(object sender, RoutedEventArgs e)
    {
        var window = new SectorEditorWindow { Owner = this };
        window.LoadPath(_session?.SourcePath);
        window.Show();
    }

    private void SectorTest_Click(object sender, RoutedEventArgs e) =>
        new SectorTestWindow { Owner = this }.Show();

    private void ChecksumTool_Click(object sender, RoutedEventArgs e)
        => new ChecksumWindow { Owner = this }.Show();

    /// <summary>
    /// Rewrites the chosen image as a compressed image, optionally with a password. The source is
    /// opened and collected inside the job, and the result is opened on success.
    /// </summary>
    private void Compress_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new CompressWindow { Owner = this };
        dialog.Prefill(_session?.SourcePath);
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var source = dialog.SourcePath;
        var dest = dialog.TargetPath;
        var password = dialog.Password;
        RunJob(L.T("Job.Compress"), job =>
        {
            using var session = _registry.Require(source).Open(source);
            var label = session.Info.VolumeLabel;
            var items = HostDirectoryEntry.Collect(session.Root).ToArray();
            _registry.RequireCreator(dest).Create(dest, new ImageCreateRequest
            {
                VolumeLabel = label,
                Compress = true,
                Password = password,
                Items = items
            }, job);
        }, () => OpenImage(dest));
    }

    /// <summary>
    /// Creates a floppy image, either blank or copied from the chosen drive, and opens it on
    /// success.
    /// </summary>
    private void FloppyCreate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FloppyWindow(create: true) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var blank = dialog.Blank;
        var dest = dialog.FilePath;
        var drive = dialog.Drive;
        RunJob(L.T("Job.Floppy"), job =>
        {
            if (blank)
            {
                FloppyImages.CreateBlank(dest, job);
            }
            else
            {
                FloppyImages.CopyDriveToImage(drive, dest, job);
            }
        }, () => OpenImage(dest));
    }

    /// <summary>
    /// Writes a floppy image file to the chosen drive as a job.
    /// </summary>
    private void FloppyWrite_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FloppyWindow(create: false) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var source = dialog.FilePath;
        var drive = dialog.Drive;
        RunJob(L.T("Job.Floppy"), job => FloppyImages.WriteImageToDrive(source, drive, job));
    }

    // ---- Tools menu (hardware) ----

    private void CopyDiscTool_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var id = PickItemWindow.Ask(this, L.T("Tools.CopyDisc"), _burner.ListDrives().Select(d => (d.Id, d.Name)));
            if (id is null)
            {
                return;
            }
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = DialogFilters.Iso, FileName = "disc.iso" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            var dest = dialog.FileName;
            RunJob(L.T("Job.CopyDisc"), job => _burner.CopyDiscToIso(id, dest, job), () => OpenImage(dest));
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    private void CreateFromDisc_Click(object sender, RoutedEventArgs e) => CopyDiscTool_Click(sender, e);

    /// <summary>
    /// Erases the chosen disc only after the user confirms with Yes.
    /// </summary>
    private void EraseDisc_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var id = PickItemWindow.Ask(this, L.T("Tools.EraseDisc"), _burner.ListDrives().Select(d => (d.Id, d.Name)));
            if (id is null || Confirm(L.T("Tools.ConfirmEraseGeneric")) != MessageBoxResult.Yes)
            {
                return;
            }
            RunJob(L.T("Job.Erase"), job => _burner.Erase(id, job));
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
    }

    private void AppendDisc_Click(object sender, RoutedEventArgs e)
        => Alert(L.T("Msg.AppendLimited"), MessageBoxImage.Information);

    // ---- Tools menu (USB) ----

    private void BootUsb_Click(object sender, RoutedEventArgs e) => UsbJob(bootable: true);

    private void WinUsb_Click(object sender, RoutedEventArgs e) => UsbJob(windows: true);

    /// <summary>
    /// Formats the chosen removable drive after confirmation. FormatVolume receives "FAT32" and
    /// "USB" as its text arguments.
    /// </summary>
    private void WipeUsb_Click(object sender, RoutedEventArgs e)
    {
        var drive = PickUsb();
        if (drive is null || Confirm(L.F("Msg.WipeUsb", drive)) != MessageBoxResult.Yes)
        {
            return;
        }
        RunJob(L.T("Job.Wipe"), _ => UsbWriter.FormatVolume(drive, "FAT32", "USB"));
    }

    /// <summary>
    /// Builds an image from the whole removable drive. The file list is collected here on the UI
    /// thread, and the resulting file is opened with the usual unsaved prompt.
    /// </summary>
    private void UsbToImage_Click(object sender, RoutedEventArgs e)
    {
        var drive = PickUsb();
        if (drive is null)
        {
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = DialogFilters.Iso, FileName = "usb.iso" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // The letter is given a single trailing backslash so collection starts at the drive root.
        // Example: "E:" and "E:\" both become "E:\".
        var root = drive.TrimEnd('\\') + "\\";
        var dest = dialog.FileName;
        StartImageWrite(dest, new ImageCreateRequest { VolumeLabel = "USB", Items = HostDirectoryEntry.Collect(root).ToArray() }, L.T("Job.UsbImage"), reloadWithoutPrompt: false);
    }

    private void ImageToUsb_Click(object sender, RoutedEventArgs e) => UsbJob(bootable: true);

    private void UsbToIso_Click(object sender, RoutedEventArgs e) => UsbToImage_Click(sender, e);

    /// <summary>
    /// Writes an image to a removable drive: it uses the open image's file, or asks for one when
    /// none is open. The windows flag chooses between the two writer methods.
    /// </summary>
    private void UsbJob(bool bootable = false, bool windows = false)
    {
        var drive = PickUsb();
        var image = _session?.SourcePath;
        if (drive is null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(image))
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = DialogFilters.IsoWimEsd };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            image = dialog.FileName;
        }
        if (windows)
        {
            RunJob(L.T("Job.WindowsToUsb"), job => _usb.InstallWindowsToUsb(image, drive, job));
        }
        else
        {
            RunJob(L.T("Job.BootableUsb"), job => _usb.WriteBootableFromIso(image, drive, job));
        }
    }

    /// <summary>
    /// Lists removable drives and lets the user pick one by letter. With none found it shows a
    /// notice and returns null.
    /// </summary>
    private string? PickUsb()
    {
        var drives = _usb.ListRemovable();
        if (drives.Count == 0)
        {
            Alert(L.T("Tools.NoUsb"), MessageBoxImage.Information);
            return null;
        }
        return PickItemWindow.Ask(this, L.T("Toolbar.Usb"), drives.Select(d => (d.Letter, $"{d.Letter}  {d.Label}  {FileRow.FormatSize(d.Size)}")));
    }

    private void CommandHelp_Click(object sender, RoutedEventArgs e)
    {
        Alert("rendazo create|extract|convert|mount|unmount|hash|info ...", MessageBoxImage.Information);
    }

    private void PlaybackStub_Click(object sender, RoutedEventArgs e)
    {
        Alert(L.T("Msg.Playback"), MessageBoxImage.Information);
    }

    /// <summary>
    /// Applies the visibility settings to bars, panes, splitters and check marks, then applies the
    /// theme.
    /// </summary>
    private void ApplyChrome()
    {
        var settings = AppSettings.Current;
        if (MainToolBar is not null)
        {
            MainToolBar.Visibility = settings.ShowToolbar ? Visibility.Visible : Visibility.Collapsed;
        }
        if (BrowserBar is not null)
        {
            BrowserBar.Visibility = settings.ShowBrowserBar ? Visibility.Visible : Visibility.Collapsed;
        }
        if (CapacityBar is not null)
        {
            CapacityBar.Visibility = settings.ShowStatusBar ? Visibility.Visible : Visibility.Collapsed;
        }
        // Showing the host pane for the first time builds its tree and list.
        if (settings.ShowHostPane)
        {
            EnsureHostLoaded();
        }
        if (HostPane is not null)
        {
            HostPane.Visibility = settings.ShowHostPane ? Visibility.Visible : Visibility.Collapsed;
            HostSplitter.Visibility = settings.ShowHostPane ? Visibility.Visible : Visibility.Collapsed;
            HostSplitter.IsEnabled = settings.ShowHostPane;
        }
        // Hidden panes also get zero-sized grid tracks, so their space is given to the rest of the
        // window rather than left blank.
        SetColumn(HostColumn, settings.ShowHostPane, 300);
        SetColumn(HostSplitterColumn, settings.ShowHostPane, 5);
        SetRow(PreviewPaneRow, settings.ShowPreviewPane, 140);
        SetRow(PreviewSplitterRow, settings.ShowPreviewPane, 8);
        if (PreviewPane is not null)
        {
            PreviewPane.Visibility = settings.ShowPreviewPane ? Visibility.Visible : Visibility.Collapsed;
            PreviewSplitter.Visibility = settings.ShowPreviewPane ? Visibility.Visible : Visibility.Collapsed;
        }
        ViewToolbarMenu.IsChecked = settings.ShowToolbar;
        ViewBrowserMenu.IsChecked = settings.ShowBrowserBar;
        ViewStatusMenu.IsChecked = settings.ShowStatusBar;
        ViewNavMenu.IsChecked = settings.ShowNavPane;
        ViewPreviewMenu.IsChecked = settings.ShowPreviewPane;
        ViewHostMenu.IsChecked = settings.ShowHostPane;
        UiTheme.Apply(this, settings.Theme);
    }

    private void ViewToolbar_Click(object sender, RoutedEventArgs e) => ToggleChrome(v => AppSettings.Current.ShowToolbar = v, ViewToolbarMenu);

    private void ViewBrowser_Click(object sender, RoutedEventArgs e) => ToggleChrome(v => AppSettings.Current.ShowBrowserBar = v, ViewBrowserMenu);

    private void ViewStatus_Click(object sender, RoutedEventArgs e) => ToggleChrome(v => AppSettings.Current.ShowStatusBar = v, ViewStatusMenu);

    /// <summary>
    /// Shows or hides both navigation trees from the menu's check state and saves it. The host tree
    /// follows only while the host pane is visible.
    /// </summary>
    private void ViewNav_Click(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.ShowNavPane = ViewNavMenu.IsChecked;
        AppSettings.Current.Save();
        ImageTree.Visibility = AppSettings.Current.ShowNavPane ? Visibility.Visible : Visibility.Collapsed;
        if (HostPane.Visibility == Visibility.Visible)
        {
            HostTree.Visibility = ImageTree.Visibility;
        }
    }

    /// <summary>
    /// A hidden column gets Width 0 and MaxWidth 0, so nothing, not even a splitter drag, can widen
    /// it. A shown column gets the given width with no upper limit.
    /// </summary>
    private static void SetColumn(ColumnDefinition? column, bool show, double width)
    {
        if (column is null)
        {
            return;
        }
        column.MinWidth = 0;
        column.MaxWidth = show ? double.PositiveInfinity : 0;
        column.Width = show ? new GridLength(width) : new GridLength(0);
    }

    private static void SetRow(RowDefinition? row, bool show, double height)
    {
        if (row is null)
        {
            return;
        }
        row.MinHeight = 0;
        row.MaxHeight = show ? double.PositiveInfinity : 0;
        row.Height = show ? new GridLength(height) : new GridLength(0);
    }

    private void ViewPreview_Click(object sender, RoutedEventArgs e) => ToggleChrome(v => AppSettings.Current.ShowPreviewPane = v, ViewPreviewMenu);

    private void ViewHost_Click(object sender, RoutedEventArgs e) => ToggleChrome(v => AppSettings.Current.ShowHostPane = v, ViewHostMenu);

    /// <summary>
    /// Stores the menu item's current check state through the setter, saves the settings and
    /// applies them all.
    /// </summary>
    private void ToggleChrome(Action<bool> set, MenuItem item)
    {
        set(item.IsChecked);
        AppSettings.Current.Save();
        ApplyChrome();
    }

    // ---- Image pane back / forward ----

    private void ImageBack_Click(object sender, RoutedEventArgs e)
    {
        if (_imageNavIndex <= 0)
        {
            return;
        }
        _navLock = true;
        _imageNavIndex--;
        NavigateImage(_imageNav[_imageNavIndex]);
        _navLock = false;
    }

    private void ImageForward_Click(object sender, RoutedEventArgs e)
    {
        if (_imageNavIndex >= _imageNav.Count - 1)
        {
            return;
        }
        _navLock = true;
        _imageNavIndex++;
        NavigateImage(_imageNav[_imageNavIndex]);
        _navLock = false;
    }

    /// <summary>
    /// Records a new image folder in the history. Repeating the current folder adds nothing.
    /// Otherwise the forward entries are dropped first. Example: ["/", "/a", "/b"] at index 1, then
    /// visiting "/c", gives ["/", "/a", "/c"] at index 2.
    /// </summary>
    private void RememberImageNav(string path)
    {
        if (_navLock)
        {
            return;
        }
        if (_imageNav.Count > 0 && ImageOutput.SamePath(_imageNav[_imageNavIndex], path))
        {
            return;
        }
        if (_imageNavIndex < _imageNav.Count - 1)
        {
            _imageNav.RemoveRange(_imageNavIndex + 1, _imageNav.Count - _imageNavIndex - 1);
        }
        _imageNav.Add(path);
        _imageNavIndex = _imageNav.Count - 1;
    }

    /// <summary>
    /// Saves the chosen target media and recomputes the capacity readout. Changes during
    /// construction are ignored.
    /// </summary>
    private void MediaBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }
        if (MediaBox?.SelectedItem is ComboBoxItem { Tag: string id })
        {
            AppSettings.Current.MediaId = id;
            AppSettings.Current.Save();
            UpdateCounts();
        }
    }

    /// <summary>
    /// Selects the combo item whose tag equals the saved media id. If none matches, the selection
    /// is left as it is.
    /// </summary>
    private void SelectSavedMedia()
    {
        if (MediaBox is null)
        {
            return;
        }
        foreach (ComboBoxItem item in MediaBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag as string == AppSettings.Current.MediaId)
            {
                MediaBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Capacity in bytes for each media id. Any id not listed, including an empty one, gets the
    /// last arm's value.
    /// </summary>
    private static long MediaBytes(string id) => id switch
    {
        "cd650" => 681574400,
        "dvd47" => 4700000000,
        "dvd85" => 8500000000,
        "bd25" => 25000000000,
        "bd50" => 50000000000,
        _ => 734003200
    };

    private void ViewDetails_Click(object sender, RoutedEventArgs e) => SetExplorerView(ExplorerView.Details);

    private void ViewIcons_Click(object sender, RoutedEventArgs e) => SetExplorerView(ExplorerView.Icons);

    private void ViewTiles_Click(object sender, RoutedEventArgs e) => SetExplorerView(ExplorerView.Tiles);

    private void ViewList_Click(object sender, RoutedEventArgs e) => SetExplorerView(ExplorerView.List);

    private void ViewSmall_Click(object sender, RoutedEventArgs e) => SetExplorerView(ExplorerView.SmallIcons);

    /// <summary>
    /// Stores the view choice, switches both lists, and refills thumbnails, since the item
    /// templates just changed.
    /// </summary>
    private void SetExplorerView(ExplorerView view)
    {
        ViewPreferences.Set(view);
        ApplyExplorerView();
        ThumbnailService.Fill(_hostRows, host: true, Dispatcher);
        ThumbnailService.Fill(_imageRows, host: false, Dispatcher);
    }

    /// <summary>
    /// Applies the saved view to both lists and their menu check marks. It returns early while the
    /// lists or grid views do not exist yet.
    /// </summary>
    private void ApplyExplorerView()
    {
        if (HostList is null || ImageList is null || HostGridView is null || ImageGridView is null)
        {
            return;
        }
        var view = ViewPreferences.Current;
        ApplyExplorerView(HostList, HostGridView, view);
        ApplyExplorerView(ImageList, ImageGridView, view);
        ViewDetailsMenu.IsChecked = view == ExplorerView.Details;
        ViewIconsMenu.IsChecked = view == ExplorerView.Icons;
        if (ViewSmallMenu is not null)
        {
            ViewSmallMenu.IsChecked = view == ExplorerView.SmallIcons;
        }
        ViewTilesMenu.IsChecked = view == ExplorerView.Tiles;
        ViewListMenu.IsChecked = view == ExplorerView.List;
    }

    /// <summary>
    /// Details and List both use the column grid with a virtualizing stack panel. The icon and tile
    /// views use resource templates in a horizontal wrap panel, with horizontal scrolling off so
    /// items wrap at the list's width.
    /// </summary>
    private void ApplyExplorerView(ListView list, GridView details, ExplorerView view)
    {
        if (view is ExplorerView.Details or ExplorerView.List)
        {
            list.View = details;
            list.ItemTemplate = null;
            list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Auto);
            return;
        }
        list.View = null;
        list.ItemTemplate = (DataTemplate)FindResource(view == ExplorerView.Tiles ? "TileItem" : "IconItem");
        var panel = new FrameworkElementFactory(typeof(WrapPanel));
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal);
        list.ItemsPanel = new ItemsPanelTemplate(panel);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
    }

    // ---- Edit menu ----
    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_composition is null || !_history.CanUndo)
        {
            return;
        }
        _history.Undo(_composition);
        RefreshImageList();
        ReloadCurrentImageFolder();
        UpdateTitle();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (_composition is null || !_history.CanRedo)
        {
            return;
        }
        _history.Redo(_composition);
        RefreshImageList();
        ReloadCurrentImageFolder();
        UpdateTitle();
    }

    /// <summary>
    /// Runs an edit on the composition: it creates the composition if needed, records a snapshot
    /// for undo, and runs the edit. A failure rolls back the snapshot and rethrows, so callers can
    /// alert; only success refreshes the view.
    /// </summary>
    private void MutateImage(Action work)
    {
        EnsureComposition();
        _history.Remember(_composition);
        try
        {
            work();
        }
        catch
        {
            _history.RollbackLast(_composition);
            throw;
        }
        RefreshImageList();
        ReloadCurrentImageFolder();
        UpdateTitle();
    }

    /// <summary>
    /// Reloads the tree nodes of the current image folder and of its parent, so both new children
    /// and a renamed folder show. At the root, the parent equals the path and is reloaded once.
    /// Without a tree, the tree is built from scratch.
    /// </summary>
    private void ReloadCurrentImageFolder()
    {
        if (ImageTree.ItemsSource is not IEnumerable<FolderNode> roots)
        {
            RebuildImageTree();
            return;
        }
        foreach (var root in roots)
        {
            root.FindImagePath(_imagePath)?.ReloadImageChildren();
            var parent = ImagePaths.GetParent(_imagePath);
            if (!ImagePaths.Equals(parent, _imagePath))
            {
                root.FindImagePath(parent)?.ReloadImageChildren();
            }
        }
        SyncImageTree(_imagePath);
    }

    /// <summary>
    /// The mounts window gets LoadHost, so it can take the host pane to a mounted drive.
    /// </summary>
    private void Mounted_Click(object sender, RoutedEventArgs e)
    {
        new MountsWindow(_mounter, LoadHost) { Owner = this }.ShowDialog();
    }

    // ---- Recursive filtering (Find in open image) ----
    private void HostRecursive_Changed(object sender, RoutedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }
        ApplyHostFilter();
    }

    private void ImageRecursive_Changed(object sender, RoutedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }
        ApplyImageFilter();
    }

    /// <summary>
    /// Chooses how to apply the host filter. A checked recursive box with at least two characters
    /// and a real current folder starts a background search. Otherwise, leaving an earlier search
    /// reloads the folder, and anything else filters the current listing.
    /// </summary>
    private void ApplyHostFilter()
    {
        if (HostFilterHint is null || HostFilterBox is null || HostRecursiveBox is null)
        {
            return;
        }
        HostFilterHint.Visibility = string.IsNullOrEmpty(HostFilterBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        var query = HostFilterBox.Text.Trim();
        if (HostRecursiveBox.IsChecked.GetValueOrDefault() && query.Length >= 2 && !string.IsNullOrEmpty(_hostPath))
        {
            _hostSearching = true;
            SearchHost(query);
            return;
        }
        if (_hostSearching)
        {
            _hostSearching = false;
            // Search results replaced the listing, so the folder has to be listed again before
            // plain filtering makes sense.
            LoadHost(_hostPath);
            return;
        }
        ApplyFilter(HostList, _hostRows, HostFilterBox.Text);
    }

    /// <summary>
    /// Same choice as ApplyHostFilter for the image pane: recursive search with two or more
    /// characters and image content, otherwise a refresh after a search, otherwise plain filtering.
    /// </summary>
    private void ApplyImageFilter()
    {
        if (ImageFilterHint is null || ImageFilterBox is null || ImageRecursiveBox is null)
        {
            return;
        }
        ImageFilterHint.Visibility = string.IsNullOrEmpty(ImageFilterBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        var query = ImageFilterBox.Text.Trim();
        if (ImageRecursiveBox.IsChecked.GetValueOrDefault() && query.Length >= 2 && ImageRoot is not null)
        {
            _imageSearching = true;
            SearchImage(query);
            return;
        }
        if (_imageSearching)
        {
            _imageSearching = false;
            RefreshImageList();
            return;
        }
        ApplyFilter(ImageList, _imageRows, ImageFilterBox.Text);
    }

    /// <summary>
    /// Searches the current host folder tree by name substring on the thread pool. The search stops
    /// at 400 matches, skips entries it cannot access, and includes hidden and system items,
    /// because AttributesToSkip is 0.
    /// </summary>
    private void SearchHost(string query)
    {
        // Cancelling the previous token makes any older search stop or drop its results, so only
        // the latest query fills the list.
        _hostSearchCts?.Cancel();
        _hostSearchCts = new CancellationTokenSource();
        var token = _hostSearchCts.Token;
        // The root is copied now, so changing folders during the search does not change where it
        // looks.
        var root = _hostPath;
        _hostRows.Clear();
        _hostSearching = true;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            var rows = new List<FileRow>();
            try
            {
                foreach (var full in Directory.EnumerateFileSystemEntries(root, "*",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
                {
                    token.ThrowIfCancellationRequested();
                    var name = Path.GetFileName(full);
                    if (!name.Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var isDir = Directory.Exists(full);
                    FileSystemInfo info = isDir ? new DirectoryInfo(full) : new FileInfo(full);
                    var size = info is FileInfo file ? file.Length : 0;
                    rows.Add(ToHostRow(full, name, isDir, size, info.LastWriteTimeUtc, search: true, location: Path.GetDirectoryName(full) ?? ""));
                    if (rows.Count >= 400)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() => Alert(ex.Message, MessageBoxImage.Error)));
                return;
            }
            // Rows are built off the UI thread and added on it, and only if this search is still
            // the current one.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                _hostRows.Clear();
                foreach (var row in rows)
                {
                    _hostRows.Add(row);
                }
                UpdateCounts();
                ThumbnailService.Fill(_hostRows, true, Dispatcher);
            }));
        });
    }

    /// <summary>
    /// The plain recursive-box search: a name-only query over the whole image.
    /// </summary>
    private void SearchImage(string query)
    {
        SearchImageInOpenImage(new ImageSearchQuery(
            Name: query,
            Text: "",
            Before: null,
            After: null,
            Recursive: true,
            LookIn: "/"));
    }

    /// <summary>
    /// Runs an image search on the thread pool, starting at LookIn when it resolves and at the
    /// image root otherwise. It clears the list first and fills it when the walk ends, unless a
    /// newer search cancelled it.
    /// </summary>
    private void SearchImageInOpenImage(ImageSearchQuery query)
    {
        _imageSearchCts?.Cancel();
        _imageSearchCts = new CancellationTokenSource();
        var token = _imageSearchCts.Token;
        _imageRows.Clear();
        _imageSearching = true;
        var start = ImageRoot;
        if (start is null)
        {
            UpdateCounts();
            return;
        }
        if (!string.IsNullOrWhiteSpace(query.LookIn) && query.LookIn is not ("\\" or "/"))
        {
            // LookIn may use backslashes; they are turned into slashes and the path is normalised
            // before lookup. Example: "\boot\grub" is looked up as "/boot/grub".
            var lookIn = ImagePaths.Normalize(query.LookIn.Replace('\\', '/'));
            start = FindImage(lookIn) ?? start;
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            var rows = new List<FileRow>();
            try
            {
                WalkImage(start, query, rows, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() => Alert(ex.Message, MessageBoxImage.Error)));
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                _imageRows.Clear();
                foreach (var row in rows)
                {
                    _imageRows.Add(row);
                }
                UpdateCounts();
                ThumbnailService.Fill(_imageRows, false, Dispatcher);
            }));
        });
    }

    /// <summary>
    /// Depth-first walk that adds matching entries until 400 rows exist. A matching folder is added
    /// and, with Recursive set, also searched, so its matching children follow it.
    /// </summary>
    private static void WalkImage(IDirectoryEntry entry, ImageSearchQuery query, List<FileRow> rows, CancellationToken token)
    {
        if (rows.Count >= 400)
        {
            return;
        }
        token.ThrowIfCancellationRequested();
        foreach (var child in entry.GetChildren())
        {
            token.ThrowIfCancellationRequested();
            if (MatchesImageSearch(child, query))
            {
                rows.Add(ToImageRow(child, search: true));
                if (rows.Count >= 400)
                {
                    return;
                }
            }
            if (child.IsDirectory && query.Recursive)
            {
                WalkImage(child, query, rows, token);
            }
        }
    }

    /// <summary>
    /// Every filter the query sets must hold; blank ones are skipped. The dates are the pickers'
    /// local midnights, so Before leaves out that day and After keeps it. An entry without a
    /// modified time fails any date filter. Text is checked last since it reads the file.
    /// </summary>
    private static bool MatchesImageSearch(IDirectoryEntry entry, ImageSearchQuery query)
    {
        if (!string.IsNullOrWhiteSpace(query.Name) && !NameMatches(entry.Name, query.Name))
        {
            return false;
        }
        if (query.Before is not null || query.After is not null)
        {
            if (entry.LastWriteTimeUtc is not { } modifiedUtc)
            {
                return false;
            }
            var modified = modifiedUtc.ToLocalTime();
            if ((query.Before is { } before && modified >= before) || (query.After is { } after && modified < after))
            {
                return false;
            }
        }
        return string.IsNullOrWhiteSpace(query.Text) || ContainsText(entry, query.Text);
    }

    /// <summary>
    /// A pattern with * or ? must match the whole name, ignoring case; "*.iso" matches "disk.ISO".
    /// Without wildcards any substring matches, so "iso" matches "myiso.txt".
    /// </summary>
    private static bool NameMatches(string name, string pattern)
    {
        if (pattern.Contains('*', StringComparison.Ordinal) || pattern.Contains('?', StringComparison.Ordinal))
        {
            return FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), name.AsSpan(), ignoreCase: true);
        }
        return name.Contains(pattern, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches one file's content for text, ignoring case. Only files from 1 byte up to 2 MiB are
    /// read. A NUL byte in the first 512 bytes read marks the file as binary and fails the match,
    /// and any read error also fails it.
    /// </summary>
    private static bool ContainsText(IDirectoryEntry entry, string text)
    {
        const long limit = 2 * 1024 * 1024;
        if (entry.IsDirectory || entry.Size <= 0 || entry.Size > limit)
        {
            return false;
        }
        try
        {
            using var stream = entry.OpenRead(limit);
            var buffer = new byte[(int)Math.Min(entry.Size, limit)];
            var read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0 || buffer.AsSpan(0, Math.Min(read, 512)).Contains((byte)0))
            {
                return false;
            }
            // The bytes read are decoded as UTF-8 before the search.
            return Encoding.UTF8.GetString(buffer, 0, read).Contains(text, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Sets the title from the open file name, or from the new-image text for a composition alone,
    /// and adds the dirty form while changes are pending. Save is enabled only when there is
    /// something to save.
    /// </summary>
    private void UpdateTitle()
    {
        var label = _session is not null
            ? Path.GetFileName(_session.SourcePath)
            : _composition is not null ? L.T("Menu.NewImage") : "";
        var dirty = _composition?.HasPendingChanges == true;
        Title = string.IsNullOrEmpty(label)
            ? L.T("App.Title")
            : dirty
                ? L.F("App.TitleDirty", label)
                : L.F("App.TitleNamed", label);
        UndoMenu.IsEnabled = _history.CanUndo;
        RedoMenu.IsEnabled = _history.CanRedo;
        var saveable = _composition is not null && dirty;
        if (SaveMenuItem is not null)
        {
            SaveMenuItem.IsEnabled = saveable;
        }
        if (SaveToolButton is not null)
        {
            SaveToolButton.IsEnabled = saveable;
        }
    }

    /// <summary>
    /// Clears undo and redo and refreshes the title and menus; called whenever the composition is
    /// replaced.
    /// </summary>
    private void ResetHistory()
    {
        _history.Clear();
        UpdateTitle();
    }

    // ---- Host (left) pane ----
    private void EnsureHostLoaded()
    {
        if (_hostLoaded)
        {
            return;
        }
        RebuildHostTree();
        LoadHost(_hostPath);
        _hostLoaded = true;
    }

    /// <summary>
    /// The composition's root wins over the session's, so edits show even though the session is
    /// unchanged.
    /// </summary>
    private IDirectoryEntry? ImageRoot => _composition?.Root ?? _session?.Root;

    /// <summary>
    /// Lists a host folder, or all drives when path is blank or "\". A missing folder leaves the
    /// pane as it was. Any exception is shown as an alert, and the counts are refreshed in every
    /// case.
    /// </summary>
    private void LoadHost(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || path == @"\")
            {
                _hostRows.Clear();
                foreach (var drive in DriveInfo.GetDrives())
                {
                    _hostRows.Add(ToHostRow(drive.Name, drive.Name.TrimEnd('\\'), isDirectory: true, size: 0, modified: null));
                }
                // An empty _hostPath is the drive-list state that the context-menu and paste
                // checks test for.
                _hostPath = "";
                HostPathBox.Text = "";
                SyncHostTree("");
                return;
            }
            var full = Path.GetFullPath(path);
            if (!Directory.Exists(full))
            {
                return;
            }
            _hostPath = full;
            HostPathBox.Text = full;
            _hostRows.Clear();
            var dir = new DirectoryInfo(full);
            // Drive roots have no parent, so they get no ".." row.
            if (dir.Parent is not null)
            {
                _hostRows.Add(ToHostRow(dir.Parent.FullName, "..", isDirectory: true, size: 0, modified: null, isParent: true));
            }
            // Folders come first, then names. The view's sort descriptions reorder the rows again
            // for display.
            foreach (var item in dir.EnumerateFileSystemInfos().OrderByDescending(i => i is DirectoryInfo).ThenBy(i => i.Name))
            {
                var isDir = item is DirectoryInfo;
                var size = item is FileInfo fileInfo ? fileInfo.Length : 0;
                _hostRows.Add(ToHostRow(item.FullName, item.Name, isDir, size, item.LastWriteTimeUtc));
            }
            SyncHostTree(_hostPath);
            ThumbnailService.Fill(_hostRows, host: true, Dispatcher);
        }
        catch (Exception ex)
        {
            Alert(ex.Message, MessageBoxImage.Error);
        }
        finally
        {
            UpdateCounts();
        }
    }

    // ---- Image (right) pane ----
    private void RefreshImageList(bool rebuildTree = false)
    {
        _imageRows.Clear();
        if (ImagePathBox is not null)
        {
            ImagePathBox.Text = ImagePaths.ToDisc(_imagePath);
        }
        var root = ImageRoot;
        if (root is null)
        {
            ImageInfoText.Text = L.T("Status.NoImage");
            UpdateCounts();
            RebuildImageTree();
            return;
        }
        var current = FindImage(_imagePath) ?? root;
        foreach (var entry in current.GetChildren().OrderByDescending(c => c.IsDirectory).ThenBy(c => c.Name))
        {
            _imageRows.Add(ToImageRow(entry));
        }
        if (_session is not null)
        {
            var info = _session.Info;
            ImageInfoText.Text = $"{Path.GetFileName(_session.SourcePath)}  {info.VolumeLabel}  {L.T("Info.Iso")}:{L.YesNo(info.HasIso9660)} {L.T("Info.Joliet")}:{L.YesNo(info.HasJoliet)} {L.T("Info.Udf")}:{L.YesNo(info.HasUdf)} {L.T("Info.Boot")}:{L.YesNo(info.HasElTorito)}";
        }
        else if (_composition is not null)
        {
            ImageInfoText.Text = L.T("Menu.NewImage") + "  " + _composition.VolumeLabel;
        }
        UpdateCounts();
        if (rebuildTree || ImageTree.ItemsSource is null)
        {
            RebuildImageTree();
        }
        else
        {
            SyncImageTree(_imagePath);
        }
        ThumbnailService.Fill(_imageRows, host: false, Dispatcher);
        UpdateTitle();
    }

    /// <summary>
    /// Resolves an image path through the composition when there is one, and otherwise through the
    /// session; null when neither has it.
    /// </summary>
    private IDirectoryEntry? FindImage(string path)
    {
        if (_composition is not null)
        {
            return _composition.Find(path);
        }
        return _session?.Find(path);
    }

    private void OpenImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = DialogFilters.DiscImages };
        if (dialog.ShowDialog(this) == true)
        {
            OpenImage(dialog.FileName);
        }
    }

    /// <summary>
    /// Opens the tools hub with the job scheduler and the open image's path and info, if any.
    /// </summary>
    private void ToolsHub_Click(object sender, RoutedEventArgs e)
    {
        new ToolsHubWindow(_jobs, _session?.SourcePath, _session?.Info) { Owner = this }.Show();
    }

    /// <summary>
    /// Writes a new image from the selected host items. The items are collected on the job thread,
    /// and the result is opened with the unsaved prompt, since it is not the composition being
    /// edited.
    /// </summary>
    private void CreateIso_Click(object sender, RoutedEventArgs e)
    {
        var hostSelection = SelectedHostPaths();
        if (hostSelection.Count == 0)
        {
            Alert(L.T("Msg.SelectHostCreate"), MessageBoxImage.Information);
            return;
        }
        var dialog = new CreateIsoWindow { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var options = dialog.Capture();
        StartImageWrite(options.OutputPath, new ImageCreateRequest
        {
            VolumeLabel = options.VolumeLabel,
            UseJoliet = options.UseJoliet,
            UseUdf = options.UseUdf,
            BootImagePath = options.BootImagePath,
            Compress = options.Compress,
            Password = options.Password,
            VolumeSize = options.VolumeSize,
            RawMode12352 = options.RawMode12352
        }, L.T("Job.CreateIso"), reloadWithoutPrompt: false, collectHostSources: hostSelection);
    }

    /// <summary>
    /// Converts a chosen image to another format. The output extension follows the save dialog's
    /// 1-based filter index, whatever extension was typed. Example: index 2 gives ".dsim", 3 or 4
    /// gives ".cue" (4 also sets raw mode), and any other index gives ".iso".
    /// </summary>
    private void Convert_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = DialogFilters.ConvertImages
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Filter = DialogFilters.ConvertOutputs,
            FileName = Path.ChangeExtension(Path.GetFileName(dialog.FileName), ".iso")
        };
        if (save.ShowDialog(this) != true)
        {
            return;
        }
        var inputPath = dialog.FileName;
        var rawMode = save.FilterIndex == 4;
        var outputPath = save.FilterIndex switch
        {
            2 => Path.ChangeExtension(save.FileName, ".dsim"),
            3 or 4 => Path.ChangeExtension(save.FileName, ".cue"),
            _ => Path.ChangeExtension(save.FileName, ".iso")
        };
        RunJob(L.T("Job.Convert"), job => Catalog.Convert(_registry, inputPath, outputPath, job, rawMode), () => OpenImage(outputPath));
    }

    /// <summary>
    /// Asks for a folder and extracts the selected image items, or the current folder, into it.
    /// </summary>
    private void Extract_Click(object sender, RoutedEventArgs e)
    {
        if (ImageRoot is null)
        {
            return;
        }
        var folder = BrowseFolder();
        if (folder is null)
        {
            return;
        }
        ExtractSelectedTo(folder);
    }

    /// <summary>
    /// Adds the selected host items to the current image folder, or files picked in a dialog when
    /// nothing is selected. The whole batch is one undo step.
    /// </summary>
    private void AddToImage_Click(object sender, RoutedEventArgs e)
    {
        var sources = SelectedHostPaths();
        if (sources.Count == 0)
        {
            sources = BrowseHostItemsToAdd();
        }
        if (sources.Count == 0)
        {
            return;
        }
        MutateImage(() =>
        {
            foreach (var source in sources)
            {
                _composition!.Add(source, ImagePaths.Combine(_imagePath, Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar))));
            }
        });
    }

    private List<string> BrowseHostItemsToAdd()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = DialogFilters.AllFiles,
            Multiselect = true,
            Title = L.T("Menu.AddHost")
        };
        return dialog.ShowDialog(this) == true ? dialog.FileNames.ToList() : new List<string>();
    }

    /// <summary>
    /// Removes the selected image entries, without the ".." row, through one MutateImage call, so a
    /// single undo restores them all.
    /// </summary>
    private void RemoveFromImage_Click(object sender, RoutedEventArgs e)
    {
        var rows = ImageList.SelectedItems.Cast<FileRow>().Where(item => !item.IsParent).ToList();
        if (rows.Count == 0)
        {
            return;
        }
        MutateImage(() =>
        {
            foreach (var row in rows)
            {
                _composition!.Remove(row.FullPath);
            }
        });
    }

    /// <summary>
    /// Computes the SHA-256 of one selected image file as a job. The result dialog is shown from
    /// the job through InvokeOnUi, which waits until the dialog is closed.
    /// </summary>
    private void Hash_Click(object sender, RoutedEventArgs e)
    {
        if (ImageList.SelectedItem is not FileRow { IsDirectory: false } row || row.IsParent)
        {
            Alert(L.T("Msg.SelectImageFile"), MessageBoxImage.Information);
            return;
        }
        var entry = FindImage(row.FullPath);
        if (entry is null)
        {
            return;
        }
        RunJob(L.T("Job.Hash"), job =>
        {
            var hash = Checksum.Sha256(entry, job);
            InvokeOnUi(() => MessageBox.Show(this, hash, row.Name, MessageBoxButton.OK, MessageBoxImage.Information));
        });
    }

    /// <summary>
    /// Mounts the open image's file, or a file chosen in a dialog when no file-backed image is
    /// open. Virtual-drive settings are applied first, so the mounter uses the current slot count
    /// and preferred letter.
    /// </summary>
    private void Mount_Click(object sender, RoutedEventArgs e)
    {
        var path = _session?.SourcePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = DialogFilters.MountImages };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            path = dialog.FileName;
        }
        ApplyVirtualDrive();
        var preferred = string.IsNullOrWhiteSpace(AppSettings.Current.PreferredLetter)
            ? null
            : AppSettings.Current.PreferredLetter;
        MountResult? result = null;
        RunJob(L.T("Job.Mount"), job =>
        {
            try
            {
                // The mounter gets a converter into the catalog, which it can call for images it
                // cannot mount directly.
                result = _mounter.Mount(path, preferredLetter: preferred, convertToIso: (i, o, j) => Catalog.Convert(_registry, i, o, j), job: job);
            }
            catch (VirtualDriveFullException ex)
            {
                // A full set of virtual drives is turned into an ImageFormatException, whose
                // message gives the slot limit; RunJob then shows it as the error.
                throw new ImageFormatException(L.F("Msg.VirtualSlotsFull", ex.MaxSlots));
            }
        }, () =>
        {
            if (result is null)
            {
                return;
            }
            Alert(result.DriveLetter is null ? L.T("Msg.Mounted") : L.F("Msg.MountedAs", result.DriveLetter), MessageBoxImage.Information);
            _tray?.Refresh();
            if (AppSettings.Current.AutoMountJump && !string.IsNullOrWhiteSpace(result.DriveLetter))
            {
                if (!AppSettings.Current.ShowHostPane)
                {
                    AppSettings.Current.ShowHostPane = true;
                    ApplyChrome();
                }
                // With auto-jump on, the host pane is shown if needed and taken to the drive root.
                // Example: "F:" or "F:\" both become "F:\".
                LoadHost(result.DriveLetter.TrimEnd(':', '\\') + @":\");
            }
        });
    }

    /// <summary>
    /// Dismounts the open image's path, or passes "all" when no image is open.
    /// </summary>
    private void Unmount_Click(object sender, RoutedEventArgs e)
    {
        var target = _session?.SourcePath ?? "all";
        RunJob(L.T("Job.Unmount"), job => _mounter.Dismount(target), () => Alert(L.T("Msg.Unmounted"), MessageBoxImage.Information));
    }

    /// <summary>
    /// Goes to the parent folder. At a drive root, GetParent gives null, and the pane shows the
    /// drive list.
    /// </summary>
    private void HostUp_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_hostPath))
        {
            return;
        }
        var parent = Directory.GetParent(_hostPath)?.FullName;
        LoadHost(parent ?? "");
    }

    private void ImageUp_Click(object sender, RoutedEventArgs e)
    {
        NavigateImage(ImagePaths.GetParent(_imagePath));
    }

    private void HostPathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            LoadHost(HostPathBox.Text);
        }
    }

    private void ImagePathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            NavigateImage(ImagePathBox.Text);
        }
    }

    private void HostList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        HostOpenSelected();
    }

    private void ImageList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ImageOpenSelected();
    }

    private void ImageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady)
        {
            return;
        }
        UpdatePreview();
        UpdateCounts();
    }

    /// <summary>
    /// Moves the image pane to path, if that path resolves in the image. An unknown path only
    /// resets the path box to the current folder, without recording history.
    /// </summary>
    private void NavigateImage(string path)
    {
        if (ImageRoot is null)
        {
            return;
        }
        var normalized = ImagePaths.Normalize(path);
        if (FindImage(normalized) is null)
        {
            ImagePathBox.Text = _imagePath;
            return;
        }
        _imagePath = normalized;
        RememberImageNav(normalized);
        RefreshImageList();
    }

    // ---- Preview pane ----
    private FileRow? PreviewRow()
    {
        if (ImageList.SelectedItem is FileRow { IsDirectory: false, IsParent: false } image)
        {
            return image;
        }
        if (HostList.SelectedItem is FileRow { IsDirectory: false, IsParent: false } host)
        {
            return host;
        }
        return null;
    }

    /// <summary>
    /// Shows a preview of the selected file while the preview pane is visible: a bitmap for image
    /// extensions, text for text extensions or any file from 1 byte up to 64 KiB, and nothing for
    /// other files. Read errors show their message in place of the preview.
    /// </summary>
    private void UpdatePreview()
    {
        if (PreviewText is null || PreviewImage is null || PreviewPane?.Visibility != Visibility.Visible)
        {
            return;
        }
        PreviewText.Visibility = Visibility.Visible;
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewText.Text = "";
        PreviewImage.Source = null;
        if (PreviewRow() is not { } row)
        {
            return;
        }

        // Image rows read through their entry or an image lookup, capped at 4 MiB. Host rows read
        // the file directly.
        Stream OpenPreview()
        {
            if (row.Entry is not null)
            {
                return row.Entry.OpenRead(4 * 1024 * 1024);
            }
            var entry = FindImage(row.FullPath);
            if (entry is not null)
            {
                return entry.OpenRead(4 * 1024 * 1024);
            }
            return File.OpenRead(row.FullPath);
        }

        var ext = Path.GetExtension(row.Name);
        try
        {
            if (ImageExtensions.Contains(ext))
            {
                using var stream = OpenPreview();
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole bitmap during EndInit, so the stream can be disposed
                // when the using block ends. Decoding at 640 pixels wide limits memory for large
                // pictures.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.DecodePixelWidth = 640;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                PreviewImage.Source = image;
                PreviewImage.Visibility = Visibility.Visible;
                PreviewText.Visibility = Visibility.Collapsed;
            }
            else if (TextExtensions.Contains(ext) || (row.SizeBytes > 0 && row.SizeBytes <= 64 * 1024))
            {
                using var stream = OpenPreview();
                using var reader = new StreamReader(stream);
                // The buffer holds at most 65536 characters. Example: a 1,000-byte file gets 1,001
                // characters, a zero-byte text file gets 2, and a 10 MB log gets 65536.
                var buffer = new char[Math.Min(65536, (int)Math.Min(Math.Max(row.SizeBytes, 1), int.MaxValue) + 1)];
                var read = reader.Read(buffer, 0, buffer.Length);
                PreviewText.Text = new string(buffer, 0, read);
            }
        }
        catch (Exception ex)
        {
            PreviewText.Text = ex.Message;
        }
    }

    // ---- Drag and drop import ----
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// A drop of exactly one image file opens it. Any other drop adds the dropped files and folders
    /// that exist under the current image folder, as one undo step.
    /// </summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return;
        }
        var first = files.FirstOrDefault(file => File.Exists(file) && _registry.FindForPath(file) is not null);
        if (first is not null && files.Length == 1)
        {
            OpenImage(first);
            return;
        }
        MutateImage(() =>
        {
            foreach (var path in files)
            {
                if (File.Exists(path) || Directory.Exists(path))
                {
                    _composition!.Add(path, ImagePaths.Combine(_imagePath, Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar))));
                }
            }
        });
    }

    // ---- Jobs ----
    private void CancelJob_Click(object sender, RoutedEventArgs e)
    {
        _jobs.ActiveJob?.Cancel();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => ExitApplication();

    /// <summary>
    /// Sets _forceClose, so OnClosing skips the minimize-to-tray path and only the unsaved check
    /// can stop the close.
    /// </summary>
    internal void ExitApplication()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>
    /// Starts work on the scheduler and tracks its outcome on the UI thread. Every change refreshes
    /// the job bar; success runs onSuccess, and failure with an error shows it once.
    /// </summary>
    private void RunJob(string name, Action<IJobContext> work, Action? onSuccess = null)
    {
        var job = _jobs.Run(name, work);
        // A failed job raises Changed twice (status, then message), so the outcome is taken once.
        var settled = false;
        job.Changed += (_, _) => InvokeOnUi(() =>
        {
            RefreshJobUi();
            if (settled)
            {
                return;
            }
            if (job.Status == JobStatus.Succeeded)
            {
                settled = true;
                onSuccess?.Invoke();
            }
            else if (job.Status == JobStatus.Failed && job.Error is not null)
            {
                settled = true;
                Alert(job.Error.Message, MessageBoxImage.Error);
            }
        });
        RefreshJobUi();
    }

    /// <summary>
    /// Runs action synchronously on the UI thread. It skips the action once the dispatcher is
    /// shutting down, and it swallows the two exceptions Invoke can throw when shutdown starts
    /// during the call.
    /// </summary>
    private void InvokeOnUi(Action action)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }
        try
        {
            Dispatcher.Invoke(action);
        }
        catch (TaskCanceledException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Shows the active job, or the most recent one when none is running. The bar is hidden only
    /// while the scheduler holds no jobs at all.
    /// </summary>
    private void RefreshJobUi()
    {
        var active = _jobs.ActiveJob ?? _jobs.Jobs.LastOrDefault();
        if (active is null)
        {
            JobText.Text = L.T("Status.Ready");
            JobProgress.Value = 0;
            if (JobBar is not null)
            {
                JobBar.Visibility = Visibility.Collapsed;
            }
            return;
        }
        if (JobBar is not null)
        {
            JobBar.Visibility = Visibility.Visible;
        }
        JobText.Text = active.Name + ": " + active.Message;
        JobProgress.Value = active.Percent;
    }

    // ---- Helpers ----
    private List<string> SelectedHostPaths() =>
        HostList.SelectedItems.Cast<FileRow>().Where(row => !row.IsParent).Select(row => row.FullPath).ToList();

    private List<FileRow> SelectedImageRows() =>
        ImageList.SelectedItems.Cast<FileRow>().Where(row => !row.IsParent).ToList();

    /// <summary>
    /// Builds a host list row. The ".." row and folders show no size, and the ".." row no time. The
    /// sort value for Modified uses the given time's ticks, or 0 when no time is known.
    /// </summary>
    private static FileRow ToHostRow(string fullPath, string name, bool isDirectory, long size, DateTime? modified,
        bool isParent = false, bool search = false, string location = "")
    {
        return new FileRow
        {
            Name = name,
            FullPath = fullPath,
            IsDirectory = isDirectory,
            SizeText = isDirectory || isParent ? "" : FileRow.FormatSize(size),
            ModifiedText = isParent ? "" : modified?.ToLocalTime().ToString("g") ?? "",
            SizeBytes = isParent ? 0 : size,
            SortModified = isParent ? 0 : modified?.Ticks ?? 0,
            IsParent = isParent,
            IsSearchResult = search,
            Location = search ? location : ""
        };
    }

    /// <summary>
    /// Builds an image list row from an entry. With isParent it builds a ".." row pointing at the
    /// entry's parent. Search rows carry their parent folder as Location, and non-parent rows keep
    /// the entry so the preview can read it directly.
    /// </summary>
    private static FileRow ToImageRow(IDirectoryEntry entry, bool isParent = false, bool search = false)
    {
        return new FileRow
        {
            Name = isParent ? ".." : entry.Name,
            FullPath = isParent ? ImagePaths.GetParent(entry.FullPath) : entry.FullPath,
            IsDirectory = isParent || entry.IsDirectory,
            SizeText = isParent || entry.IsDirectory ? "" : FileRow.FormatSize(entry.Size),
            ModifiedText = isParent ? "" : entry.LastWriteTimeUtc?.ToLocalTime().ToString("g") ?? "",
            SizeBytes = isParent || entry.IsDirectory ? 0 : entry.Size,
            SortModified = isParent ? 0 : entry.LastWriteTimeUtc?.Ticks ?? 0,
            IsParent = isParent,
            IsSearchResult = search,
            Location = search ? ImagePaths.GetParent(entry.FullPath) : "",
            Entry = isParent ? null : entry
        };
    }

    private static string? BrowseFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Dialog.ExtractTo") };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    // ---- Language menu ----
    private void BuildLanguageMenu()
    {
        LanguageMenu.Items.Clear();
        foreach (var language in L.Current.Languages)
        {
            var item = new MenuItem
            {
                Header = language.NativeName,
                Tag = language.Code,
                IsCheckable = true,
                IsChecked = language.Code == L.Current.Code
            };
            item.Click += Language_Click;
            LanguageMenu.Items.Add(item);
        }
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string code })
        {
            L.Current.SetLanguage(code);
        }
    }

    /// <summary>
    /// Rebuilds everything that shows localized text after a language change: menus, the host
    /// tree's root label, both lists, the job bar and the tray.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        BuildLanguageMenu();
        BuildRecentMenu();
        RebuildHostTree();
        LoadHost(string.IsNullOrEmpty(_hostPath) ? "" : _hostPath);
        RefreshImageList();
        RefreshJobUi();
        UpdateCounts();
        _tray?.Refresh();
    }

    private void Alert(string message, MessageBoxImage image = MessageBoxImage.Information)
    {
        MessageBox.Show(this, message, L.T("App.Title"), MessageBoxButton.OK, image);
    }

    /// <summary>
    /// Closing may hide to the tray instead, when both tray settings are on and neither
    /// ExitApplication nor a finished save-then-close asked for a real close. After that, unsaved
    /// changes can cancel the close or hand it over to a save.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_forceClose && !_allowClose && AppSettings.Current.ShowTrayIcon && AppSettings.Current.MinimizeToTray)
        {
            e.Cancel = true;
            _tray?.HideWindow();
            return;
        }
        if (!_allowClose && !ConfirmProceed(AfterSaveAction.CloseWindow))
        {
            e.Cancel = true;
            // A cancelled exit clears _forceClose, so the next click on the close button goes back
            // to hiding in the tray.
            _forceClose = false;
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// With tray minimizing on, a minimize restores the normal state and hides the window to the
    /// tray, so when it is shown again it is not minimized.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && AppSettings.Current.ShowTrayIcon && AppSettings.Current.MinimizeToTray)
        {
            WindowState = WindowState.Normal;
            _tray?.HideWindow();
        }
    }

    /// <summary>
    /// Unsubscribes from the static events so they stop calling into a closed window, then disposes
    /// the image and the tray icon.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        L.Current.LanguageChanged -= OnLanguageChanged;
        MountSessionStore.Changed -= OnMountsChanged;
        _session?.Dispose();
        _tray?.Dispose();
        base.OnClosed(e);
    }

    // ---- Virtual CD drive / tray ----
    private void ApplyVirtualDrive()
    {
        var settings = AppSettings.Current;
        _mounter.MaxSlots = DriveLetterAllocator.ClampSlots(settings.VirtualDriveSlots);
        _mounter.PreferredLetter = string.IsNullOrWhiteSpace(settings.PreferredLetter) ? null : settings.PreferredLetter;
    }

    /// <summary>
    /// Mount changes are marshalled through InvokeOnUi, so the tray refresh runs on the UI thread
    /// whichever thread raises the event.
    /// </summary>
    private void OnMountsChanged() => InvokeOnUi(() => _tray?.Refresh());

    /// <summary>
    /// Search criteria from the search dialog or the recursive filter box. Null dates and blank
    /// strings disable that criterion in MatchesImageSearch.
    /// </summary>
    private sealed record ImageSearchQuery(string Name, string Text, DateTime? Before, DateTime? After, bool Recursive, string LookIn);

    /// <summary>
    /// Work held back by ConfirmProceed until a save it started has finished.
    /// </summary>
    private enum AfterSaveAction
    {
        None,
        CloseWindow,
        CloseImage,
        NewImage,
        OpenImage
    }
}
