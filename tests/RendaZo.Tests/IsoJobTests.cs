/*
 * Tests ISO creation and reading through the registry: a folder-built ISO opens with its label,
 * Joliet names and bytes, and a boot image adds an El Torito entry. Extraction must report
 * progress, rename on a clash and refuse paths that leave the target, and checksums must match
 * host hashes. The last test shows that an .iso name alone does not make a file readable, while a
 * creator is chosen from the output extension.
 */
using System.Security.Cryptography;
using RendaZo.Core;

namespace RendaZo.Tests;

public class IsoJobTests
{
    [Fact]
    public void Iso_created_from_a_host_folder_opens_with_its_files_and_bytes()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var registry = TestFiles.Registry();

        using var session = registry.Require(iso).Open(iso);
        Assert.Equal("TESTDISC", session.Info.VolumeLabel);
        Assert.True(session.Info.HasIso9660);
        Assert.True(session.Info.HasJoliet);
        Assert.False(session.Info.HasElTorito);
        Assert.Equal("No El Torito boot catalog", session.Info.BootDescription);
        TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src")), TestFiles.ImageFiles(session.Root));
        Assert.Contains(session.Root.GetChildren(), entry => entry is { Name: "empty", IsDirectory: true });
        var deep = session.Find("/docs/deep/note.txt");
        Assert.NotNull(deep);
        Assert.Equal("note.txt", deep.Name);
        Assert.Equal(9, deep.Size);
        // A path without its leading slash is also resolved from the root.
        Assert.True(session.Find("docs")!.IsDirectory);
        Assert.Null(session.Find("/docs/missing.txt"));
        // Making the ISO must leave no dot-named file in the test folder.
        Assert.Empty(Directory.EnumerateFiles(files.Root, ".*"));
    }

    [Fact]
    public void Iso_with_a_boot_image_describes_its_el_torito_entry()
    {
        using var files = new TestFiles();
        var boot = files.PathOf("boot.bin");
        // A zero-filled boot image the size of one ISO sector.
        File.WriteAllBytes(boot, new byte[2048]);
        var dest = files.PathOf("boot.iso");
        TestFiles.Save(TestFiles.Registry(), dest, new ImageCreateRequest
        {
            VolumeLabel = "Boot disc!",
            UseJoliet = false,
            BootImagePath = boot,
            Items = HostDirectoryEntry.Collect(files.HostTree()).ToArray()
        });

        using var session = TestFiles.Registry().Require(dest).Open(dest);
        // "Boot disc!" comes back uppercased, with the space turned into an underscore and the "!"
        // dropped.
        Assert.Equal("BOOT_DISC", session.Info.VolumeLabel);
        Assert.True(session.Info.HasElTorito);
        Assert.Contains("Bootable El Torito (BIOS x86, no emulation", session.Info.BootDescription);
    }

    [Fact]
    public void Extracting_a_folder_and_a_file_reports_progress_and_refuses_escapes()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        using var session = TestFiles.Registry().Require(iso).Open(iso);

        var job = new RecordingJob();
        session.Find("/docs")!.ExtractEntry(files.PathOf("out"), job);
        TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src", "docs")), TestFiles.HostFiles(files.PathOf("out")));
        // The last report is 100 percent and at least one lies strictly between 0 and 100, so
        // progress moved during the copy.
        Assert.Equal(100, job.Reports[^1].Percent);
        Assert.Contains(job.Reports, report => report.Percent is > 0 and < 100);

        session.Extract("/readme.txt", files.PathOf("single"));
        Assert.Equal("hello image", File.ReadAllText(files.PathOf("single", "readme.txt")));
        // A second extraction into the same folder keeps the first file and writes "readme
        // (2).txt" beside it.
        session.Extract("/readme.txt", files.PathOf("single"));
        Assert.True(File.Exists(files.PathOf("single", "readme (2).txt")));
        Assert.Throws<FileNotFoundException>(() => session.Extract("/nothing", files.PathOf("single")));

        // The image path climbs out with "..": safe/../escaped.txt would resolve to the test root
        // itself.
        var escaping = new HostDirectoryEntry(files.PathOf("src", "readme.txt"), "/../escaped.txt");
        var root = new VirtualDirectoryEntry("", "/", [escaping]);
        Assert.Throws<ImageFormatException>(() => root.ExtractEntry(files.PathOf("safe")));
        Assert.False(File.Exists(files.PathOf("escaped.txt")));
    }

    [Fact]
    public void Sha256_of_an_image_file_equals_the_host_file_hash()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        using var session = TestFiles.Registry().Require(iso).Open(iso);

        // Hashes big.bin's stored bytes through its entry; the result is lowercase hex, like the
        // expected value.
        var hash = Checksum.Sha256(session.Find("/docs/big.bin")!, new RecordingJob());
        var expected = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(files.PathOf("src", "docs", "big.bin"))));
        Assert.Equal(expected, hash);
        using var md5Source = new MemoryStream("abc"u8.ToArray());
        // Compute accepts a null job and returns the lowercase hex MD5 of the three bytes "abc".
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Checksum.Compute(md5Source, HashAlgorithmName.MD5, null));
    }

    [Fact]
    public void Registry_refuses_what_no_format_opens_or_creates()
    {
        using var files = new TestFiles();
        var text = files.Write("plain.iso", "not an image");
        var registry = TestFiles.Registry();
        // The text file has a .iso name, but no format claims it, so FindForPath gives null and
        // Require throws.
        Assert.Null(registry.FindForPath(text));
        Assert.Throws<ImageFormatException>(() => registry.Require(text));
        Assert.Throws<ImageFormatException>(() => registry.RequireCreator(files.PathOf("out.xyz")));
        // The creator is chosen from the output extension regardless of its case.
        Assert.Equal("ISO", registry.RequireCreator(files.PathOf("OUT.ISO")).Name);
    }
}
