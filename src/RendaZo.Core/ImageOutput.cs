namespace RendaZo.Core;

/// <summary>Atomic replacement and companion-file management for disc outputs.</summary>
public static class ImageOutput
{
    /// <summary>
    /// Builds a hidden sibling path in the destination's own directory, so the later move or
    /// File.Replace stays on one volume; the GUID keeps concurrent stagings apart.
    /// </summary>
    public static string StagingPath(string outputPath)
    {
        var output = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(output);
        // A bare relative name has no directory part, so the current directory is used.
        if (string.IsNullOrEmpty(directory)) directory = ".";
        Directory.CreateDirectory(directory);
        var name = $".{Path.GetFileNameWithoutExtension(output)}.{Guid.NewGuid():N}{Path.GetExtension(output)}";
        return Path.Combine(directory, name);
    }

    /// <summary>
    /// Yields the paired .bin for a .cue and the .cue for a .bin, and for a .dsim the split
    /// volumes .d01, .d02 … that exist beside it; any other extension yields nothing.
    /// </summary>
    public static IEnumerable<string> CompanionPaths(string path)
    {
        var extension = Path.GetExtension(path);
        if (extension.Equals(".cue", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".bin", StringComparison.OrdinalIgnoreCase))
        {
            yield return Path.ChangeExtension(path,
                extension.Equals(".cue", StringComparison.OrdinalIgnoreCase) ? ".bin" : ".cue");
        }
        if (extension.Equals(".dsim", StringComparison.OrdinalIgnoreCase))
        {
            for (var i = 1; File.Exists(Path.ChangeExtension(path, $".d{i:00}")); i++)
                yield return Path.ChangeExtension(path, $".d{i:00}");
        }
    }

    /// <summary>
    /// Replaces the destination with a staged output. A CUE's companion BIN travels with its sheet instead
    /// of leaving a mismatched pair — or stale sibling — behind; a DSIM's split volumes travel with it too.
    /// </summary>
    public static void Replace(string stagingPath, string outputPath)
    {
        var output = Path.GetFullPath(outputPath);
        // The main file is swapped first; companions follow only if they were staged beside it.
        ReplaceFile(stagingPath, output);
        foreach (var companion in CompanionPaths(stagingPath))
        {
            if (!File.Exists(companion)) continue;
            var sibling = Path.ChangeExtension(output, Path.GetExtension(companion));
            ReplaceFile(companion, sibling);
            // Whichever side is the sheet gets its FILE line pointed at the bin's new name, since
            // the staged bin name no longer exists after the move.
            if (output.EndsWith(".cue", StringComparison.OrdinalIgnoreCase))
                RewriteCueFileName(output, Path.GetFileName(companion), Path.GetFileName(sibling));
            else if (sibling.EndsWith(".cue", StringComparison.OrdinalIgnoreCase))
                RewriteCueFileName(sibling, Path.GetFileName(stagingPath), Path.GetFileName(output));
        }
    }

    internal static void RewriteCueFileName(string cuePath, string oldBinName, string newBinName)
    {
        // Same name ignoring case means the sheet already matches; a missing sheet is left alone.
        if (string.Equals(oldBinName, newBinName, StringComparison.OrdinalIgnoreCase) || !File.Exists(cuePath))
            return;
        var text = File.ReadAllText(cuePath);
        // Only a quoted FILE reference is rewritten, so the bin name appearing elsewhere in the
        // sheet is untouched.
        var rewritten = text.Replace("FILE \"" + oldBinName + "\"", "FILE \"" + newBinName + "\"",
            StringComparison.OrdinalIgnoreCase);
        // Writing only on change leaves the sheet's timestamp alone when nothing matched.
        if (rewritten != text)
            File.WriteAllText(cuePath, rewritten);
    }

    private static void ReplaceFile(string stagingPath, string outputPath)
    {
        var output = Path.GetFullPath(outputPath);
        var outputDirectory = Path.GetDirectoryName(output);
        if (!string.IsNullOrEmpty(outputDirectory)) Directory.CreateDirectory(outputDirectory);
        // With no existing destination a plain move is enough; File.Replace requires the
        // destination to exist.
        if (!File.Exists(output))
        {
            File.Move(stagingPath, output);
            return;
        }

        try
        {
            // Replace atomically keeps a readable destination when the filesystem can exchange files.
            File.Replace(stagingPath, output, destinationBackupFileName: null, ignoreMetadataErrors: true);
        }
        catch (IOException)
        {
            // Fallback when the exchange fails: the destination is briefly absent between delete
            // and move, so atomicity is lost here.
            File.Delete(output);
            File.Move(stagingPath, output);
        }
        catch (PlatformNotSupportedException)
        {
            File.Delete(output);
            File.Move(stagingPath, output);
        }
    }

    public static void TryDelete(string path)
    {
        // A blank path deletes nothing, companions included.
        if (string.IsNullOrWhiteSpace(path)) return;
        TryDeleteFile(path);
        foreach (var companion in CompanionPaths(path)) TryDeleteFile(companion);
    }

    /// <summary>
    /// Best-effort cleanup: locked or protected files are left in place rather than failing the
    /// caller.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        if (!File.Exists(path)) return;
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static bool SamePath(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        // Compared case-insensitively after full-path resolution, so "a/../B.iso" and "b.iso"
        // count as the same file.
        return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    }
}
