/*
 * Tests ImageComposition, the editable tree laid over an opened session or started empty, together
 * with CompositionHistory's undo and redo. Edits are made by path, where lookups ignore case, and
 * Save turns the composed root into the items of an ImageCreateRequest, after which the saved ISO
 * is reopened and compared. Mutate snapshots history before each edit and rolls back if the edit
 * throws. Tree yields a sorted path list so whole states can be compared.
 */
using RendaZo.Core;

namespace RendaZo.Tests;

public class ImageCompositionTests
{
    [Fact]
    public void Edited_iso_saved_as_iso_reopens_with_exactly_the_edited_tree()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var extra = files.Write("host/extra.txt", "extra file");
        files.Write("host/more/one.txt", "one");
        files.Write("host/more/sub/two.txt", "two");
        var registry = TestFiles.Registry();
        var dest = files.PathOf("edited.iso");

        using (var session = registry.Require(iso).Open(iso))
        {
            // Wrapping a session starts with no pending changes and takes over the session's
            // label.
            var composition = new ImageComposition(session);
            Assert.False(composition.HasPendingChanges);
            Assert.Equal("TESTDISC", composition.VolumeLabel);
            composition.Add(extra, "/docs/extra.txt");
            composition.Add(files.PathOf("host", "more"), "/more");
            // "/DOCS/deep" resolves to the existing docs/deep because paths ignore case.
            composition.CreateFolder("/DOCS/deep", "new");
            // Renamed after the edits inside it, so their paths must follow.
            composition.Rename("/docs", "Papers");
            // The case-insensitive match removes /readme.txt, which is why it is missing from the
            // expected tree.
            composition.Remove("/Readme.TXT");
            Assert.True(composition.HasPendingChanges);
            // Find ignores case in every segment, but FullPath gives the stored spelling,
            // including the new name Papers; the old /docs path no longer resolves.
            Assert.Equal("/Papers/deep/note.txt", composition.Find("/papers/DEEP/note.txt")!.FullPath);
            Assert.Null(composition.Find("/docs"));
            Save(registry, composition, dest);
        }

        // The expected files are the original docs content under its new name plus the three
        // additions, with readme.txt gone; the folders holding no files are checked separately
        // below.
        var expected = new Dictionary<string, byte[]>
        {
            ["Papers/guide.txt"] = "guide text"u8.ToArray(),
            ["Papers/deep/note.txt"] = "deep note"u8.ToArray(),
            ["Papers/big.bin"] = File.ReadAllBytes(files.PathOf("src", "docs", "big.bin")),
            ["Papers/extra.txt"] = "extra file"u8.ToArray(),
            ["more/one.txt"] = "one"u8.ToArray(),
            ["more/sub/two.txt"] = "two"u8.ToArray()
        };
        using var saved = registry.Require(dest).Open(dest);
        TestFiles.SameFiles(expected, TestFiles.ImageFiles(saved.Root));
        Assert.True(saved.Find("/Papers/deep/new")!.IsDirectory);
        Assert.True(saved.Find("/empty")!.IsDirectory);
    }

    [Fact]
    public void New_image_with_added_files_saves_as_iso()
    {
        using var files = new TestFiles();
        var host = files.HostTree();
        // A null session starts an empty composition, whose label is set by the initializer.
        var composition = new ImageComposition(null) { VolumeLabel = "NEWDISC" };
        composition.Add(Path.Combine(host, "readme.txt"), "/readme.txt");
        composition.Add(Path.Combine(host, "docs"), "/docs");
        var dest = files.PathOf("new.iso");
        Save(TestFiles.Registry(), composition, dest);

        using var saved = TestFiles.Registry().Require(dest).Open(dest);
        Assert.Equal("NEWDISC", saved.Info.VolumeLabel);
        var expected = TestFiles.HostFiles(host);
        // Only readme.txt and docs were added, so the host's empty folder is not expected in the
        // image.
        expected.Remove("empty");
        TestFiles.SameFiles(expected, TestFiles.ImageFiles(saved.Root));
    }

    [Fact]
    public void Undo_and_redo_step_through_edits_and_a_failed_edit_is_rolled_back()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        using var session = TestFiles.Registry().Require(iso).Open(iso);
        var composition = new ImageComposition(session);
        var history = new CompositionHistory();
        // Snapshot of the opened state, to compare against after everything is undone.
        var opened = Tree(composition);

        Mutate(history, composition, () => composition.Remove("/readme.txt"));
        var removed = Tree(composition);
        // Two changes inside one Mutate form a single history step, so one Undo reverts both the
        // label and the rename.
        Mutate(history, composition, () =>
        {
            composition.VolumeLabel = "CHANGED";
            composition.Rename("/docs/deep", "deeper");
        });
        var renamed = Tree(composition);
        Assert.Contains("/docs/deeper/note.txt", renamed);

        history.Undo(composition);
        Assert.Equal(removed, Tree(composition));
        Assert.Equal("TESTDISC", composition.VolumeLabel);
        history.Undo(composition);
        Assert.Equal(opened, Tree(composition));
        // Undoing back to the opened state also clears HasPendingChanges.
        Assert.False(composition.HasPendingChanges);
        Assert.False(history.CanUndo);
        history.Redo(composition);
        // Each Redo reapplies one step: first the removal, then the label change with the rename.
        history.Redo(composition);
        Assert.Equal(renamed, Tree(composition));
        Assert.Equal("CHANGED", composition.VolumeLabel);
        Assert.False(history.CanRedo);

        // The first add succeeds before the second clashes; the whole edit is undone.
        var note = files.Write("note.txt", "x");
        Assert.Throws<ImageFormatException>(() => Mutate(history, composition, () =>
        {
            composition.Add(note, "/note.txt");
            // "/DOCS" names the existing docs folder whatever its case, so this add clashes after
            // note.txt has already been added.
            composition.Add(note, "/DOCS");
        }));
        // RollbackLast restores the state from before the failed edit and drops its snapshot, so
        // the next Undo goes back past the rename step.
        Assert.Equal(renamed, Tree(composition));
        history.Undo(composition);
        Assert.Equal(removed, Tree(composition));
    }

    [Fact]
    public void Clashing_invalid_and_missing_edits_throw_and_change_nothing()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var note = files.Write("note.txt", "x");
        using var session = TestFiles.Registry().Require(iso).Open(iso);
        var composition = new ImageComposition(session);
        var before = Tree(composition);

        // Each new name equals an existing entry's name when case is ignored: README.txt and
        // readme.txt, Docs and docs, EMPTY and empty.
        Action[] clashing =
        [
            () => composition.Add(note, "/README.txt"),
            () => composition.CreateFolder("/", "Docs"),
            () => composition.Rename("/readme.txt", "EMPTY")
        ];
        // Refused names: a parent reference, a name holding a path separator, whitespace only, and
        // the root as an add target.
        Action[] invalid =
        [
            () => composition.CreateFolder("/", ".."),
            () => composition.Rename("/readme.txt", "a/b"),
            () => composition.Rename("/readme.txt", " "),
            () => composition.Add(note, "/")
        ];
        // Each needs an entry that is absent or of the wrong kind: a missing file or folder, a
        // parent that is a file, or the root, which can be neither removed nor renamed.
        Action[] missing =
        [
            () => composition.Remove("/docs/nothing.txt"),
            () => composition.Rename("/nothing", "x"),
            () => composition.CreateFolder("/nothing", "x"),
            () => composition.Add(note, "/nothing/note.txt"),
            () => composition.CreateFolder("/readme.txt", "x"),
            () => composition.Remove("/"),
            () => composition.Rename("/", "x")
        ];
        foreach (var edit in clashing.Concat(invalid).Concat(missing))
            Assert.Throws<ImageFormatException>(edit);
        // A missing host file throws FileNotFoundException instead of the format exception the
        // other cases throw.
        Assert.Throws<FileNotFoundException>(() => composition.Add(files.PathOf("gone.txt"), "/gone.txt"));

        // None of the refused edits changed the tree or the pending-changes flag.
        Assert.Equal(before, Tree(composition));
        Assert.False(composition.HasPendingChanges);
        // A change of case alone is no clash with itself.
        composition.Rename("/readme.txt", "README.TXT");
        Assert.Equal("README.TXT", composition.Find("/readme.txt")!.Name);
    }

    /// <summary>Saves the way the program does: the request's items are collected from the composed root.</summary>
    private static void Save(ImageFormatRegistry registry, ImageComposition composition, string dest) =>
        TestFiles.Save(registry, dest, new ImageCreateRequest
        {
            VolumeLabel = composition.VolumeLabel,
            UseJoliet = composition.UseJoliet,
            UseUdf = composition.UseUdf,
            BootImagePath = composition.BootImagePath,
            Items = HostDirectoryEntry.Collect(composition.Root).ToArray()
        });

    /// <summary>Runs an edit the way the program's image pane does.</summary>
    private static void Mutate(CompositionHistory history, ImageComposition composition, Action work)
    {
        history.Remember(composition);
        try
        {
            work();
        }
        catch
        {
            history.RollbackLast(composition);
            // A bare throw keeps the original exception and stack for the caller's Assert.Throws.
            throw;
        }
    }

    /// <summary>Every composed folder and file path, sorted.</summary>
    private static List<string> Tree(ImageComposition composition) =>
        HostDirectoryEntry.Collect(composition.Root).Select(item => item.ImagePath).Order(StringComparer.Ordinal).ToList();
}
