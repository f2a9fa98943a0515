using RendaZo.Core;
using RendaZo.Formats.Dsim;
using RendaZo.Formats.Iso;

namespace RendaZo.Tests;

public class DsimTests
{
    /// <summary>
    /// The main file first, then its companion volumes.
    /// </summary>
    private static string[] Volumes(string dsim) => [dsim, .. ImageOutput.CompanionPaths(dsim)];

    [Fact]
    public void Iso_compressed_with_a_password_opens_only_with_it_and_keeps_its_files()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var registry = TestFiles.Registry();
        var dest = files.PathOf("disc.dsim");
        var job = new RecordingJob();
        // As the Compress window's job does it.
        using (var source = registry.Require(iso).Open(iso))
        {
            registry.RequireCreator(dest).Create(dest, new ImageCreateRequest
            {
                VolumeLabel = source.Info.VolumeLabel,
                Compress = true,
                Password = "s3cret",
                Items = HostDirectoryEntry.Collect(source.Root).ToArray()
            }, job);
        }
        var messages = job.Reports.Select(report => report.Message).ToList();
        // Every file is packed before the container is written.
        Assert.True(messages.IndexOf(JobMessages.Packing("/docs/big.bin")) < messages.IndexOf(JobMessages.WritingDsim));
        Assert.Equal((100, JobMessages.DsimCreated), job.Reports[^1]);
        // No file whose name starts with a dot may be left behind.
        Assert.Empty(Directory.EnumerateFiles(files.Root, ".*"));
        // This source text must not appear in the file, since it is compressed and encrypted.
        Assert.False(File.ReadAllBytes(dest).AsSpan().IndexOf("guide text"u8) >= 0);

        var format = registry.Require(dest);
        Assert.Contains("password", Assert.Throws<ImageFormatException>(() => format.Open(dest)).Message, StringComparison.OrdinalIgnoreCase);
        var dsim = Assert.IsType<DsimImageFormat>(format);
        Assert.Contains("password", Assert.Throws<ImageFormatException>(() => dsim.Open(dest, "wrong")).Message, StringComparison.OrdinalIgnoreCase);

        using var session = dsim.Open(dest, "s3cret");
        Assert.Equal("TESTDISC", session.Info.VolumeLabel);
        Assert.Equal("DSIM", session.Info.FileSystem);
        // ImageSize is the size on disk.
        Assert.Equal(new FileInfo(dest).Length, session.Info.ImageSize);
        TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src")), TestFiles.ImageFiles(session.Root));
        Assert.True(session.Find("/empty")!.IsDirectory);
        session.Extract("/docs", files.PathOf("out"));
        TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src", "docs")), TestFiles.HostFiles(files.PathOf("out")));
    }

    [Fact]
    public void Composed_image_saved_as_split_volumes_reopens_whole()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var registry = TestFiles.Registry();
        using var session = registry.Require(iso).Open(iso);
        var composition = new ImageComposition(session);
        composition.Add(files.Write("extra.txt", "added later"), "/docs/extra.txt");
        composition.Remove("/readme.txt");
        var dest = files.PathOf("saved", "composed.dsim");
        // As Save As does it: the request from the composition, its items collected from the tree.
        TestFiles.Save(registry, dest, new ImageCreateRequest
        {
            VolumeLabel = composition.VolumeLabel,
            UseJoliet = composition.UseJoliet,
            Compress = true,
            VolumeSize = 64 * 1024,
            Items = HostDirectoryEntry.Collect(composition.Root).ToArray()
        });

        var volumes = Volumes(dest);
        // With 64 KiB volumes the image needs the main file plus .d01 to .d03.
        Assert.Equal(["composed.dsim", "composed.d01", "composed.d02", "composed.d03"], volumes.Select(Path.GetFileName));
        // The folder holds nothing but the volumes.
        Assert.Equal(volumes.Order(), Directory.GetFiles(files.PathOf("saved")).Order());
        using (var saved = registry.Require(dest).Open(dest))
        {
            Assert.Equal(volumes.Sum(volume => new FileInfo(volume).Length), saved.Info.ImageSize);
            Assert.Contains("zstd", saved.Info.Notes);
            TestFiles.SameFiles(TestFiles.ImageFiles(composition.Root), TestFiles.ImageFiles(saved.Root));
        }

        // The first record after the header is a file's chunk, stored as a zstd frame; a damaged one
        // ends in the format's own error.
        var bytes = File.ReadAllBytes(dest);
        // Skips the header and the four bytes ahead of the frame.
        var frame = DsimHeader.Size + 4;
        // The zstd frame magic.
        Assert.Equal([0x28, 0xB5, 0x2F, 0xFD], bytes[frame..(frame + 4)]);
        // Breaks the magic so decoding fails.
        bytes[frame] ^= 0xFF;
        File.WriteAllBytes(dest, bytes);
        // Opening still works; the error comes only when the chunk is read.
        using var damaged = registry.Require(dest).Open(dest);
        Assert.Equal("The DSIM image is damaged.", Assert.Throws<ImageFormatException>(() => TestFiles.ImageFiles(damaged.Root)).Message);
    }

    [Fact]
    public void Plain_images_foreign_or_cut_files_stale_volumes_and_partial_reads_follow_the_format()
    {
        using var files = new TestFiles();
        var registry = TestFiles.Registry();
        var host = files.HostTree();
        var dsim = new DsimImageFormat();

        // Neither compressed nor encrypted: opens without a password, the data stored as it is.
        var plain = files.PathOf("plain.dsim");
        dsim.Create(plain, new ImageCreateRequest { VolumeLabel = "Plain", Items = HostDirectoryEntry.Collect(host).ToArray() });
        // A plain image stores file text as it is.
        Assert.True(File.ReadAllBytes(plain).AsSpan().IndexOf("guide text"u8) >= 0);
        using (var session = dsim.Open(plain))
        {
            TestFiles.SameFiles(TestFiles.HostFiles(host), TestFiles.ImageFiles(session.Root));
            // A preview reads only its prefix; a seek lands in a later chunk without reading the earlier ones.
            var big = File.ReadAllBytes(Path.Combine(host, "docs", "big.bin"));
            using (var preview = session.Find("/docs/big.bin")!.OpenRead(10))
                Assert.Equal(big[..10], ReadAll(preview));
            using var stream = session.Find("/docs/big.bin")!.OpenRead();
            // Lies beyond the first chunk.
            stream.Position = 150_000;
            var tail = new byte[100];
            stream.ReadExactly(tail);
            Assert.Equal(big[150_000..150_100], tail);
        }

        // A foreign file and a cut-off image are refused.
        var iso = files.MakeIso();
        Assert.False(dsim.CanOpen(iso));
        Assert.Throws<ImageFormatException>(() => dsim.Open(iso));
        var cut = files.PathOf("cut.dsim");
        // 100,000 bytes keep a readable header, so CanOpen passes but Open fails.
        File.WriteAllBytes(cut, File.ReadAllBytes(plain)[..100_000]);
        Assert.True(dsim.CanOpen(cut));
        Assert.Throws<ImageFormatException>(() => dsim.Open(cut));
        // 20 bytes are too short to be taken as DSIM.
        File.WriteAllBytes(cut, File.ReadAllBytes(plain)[..20]);
        Assert.False(dsim.CanOpen(cut));

        // A later save with fewer volumes leaves the old last volume beside it, and it is not read.
        var split = files.PathOf("split.dsim");
        TestFiles.Save(registry, split, new ImageCreateRequest { Items = HostDirectoryEntry.Collect(host).ToArray(), VolumeSize = 64 * 1024 });
        // The 128 KiB save writes fewer volumes and leaves .d03 from the 64 KiB save.
        TestFiles.Save(registry, split, new ImageCreateRequest { Items = HostDirectoryEntry.Collect(host).ToArray(), VolumeSize = 128 * 1024 });
        Assert.True(File.Exists(files.PathOf("split.d03")));
        using (var session = registry.Require(split).Open(split))
        {
            // Only the main file and .d01 count, so stale .d03 is ignored.
            Assert.Equal(new FileInfo(split).Length + new FileInfo(files.PathOf("split.d01")).Length, session.Info.ImageSize);
            TestFiles.SameFiles(TestFiles.HostFiles(host), TestFiles.ImageFiles(session.Root));
        }
        File.Delete(files.PathOf("split.d01"));
        // A volume the header needs but cannot find is reported as missing.
        Assert.Contains("missing", Assert.Throws<ImageFormatException>(() => dsim.Open(split)).Message);
    }

    private static byte[] ReadAll(Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
