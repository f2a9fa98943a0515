using System.IO.Compression;
using RendaZo.Catalog;
using RendaZo.Core;
using RendaZo.Media;

namespace RendaZo.Tests;

public class CatalogTests
{
    private static bool SameBytes(string left, string right) =>
        File.ReadAllBytes(left).AsSpan().SequenceEqual(File.ReadAllBytes(right));

    [Fact]
    public void Streamed_routes_keep_the_exact_disc()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var registry = TestFiles.Registry();
        foreach (var raw in new[] { false, true })
        {
            var size = raw ? 2352 : 2048;
            var cue = files.PathOf($"disc{size}.cue");
            var job = new RecordingJob();
            DefaultCatalog.Convert(registry, iso, cue, job, raw);
            // The last report is at 100 percent.
            Assert.Equal(100, job.Reports[^1].Percent);
            Assert.Contains($"FILE \"disc{size}.bin\" BINARY", File.ReadAllText(cue));
            // Sector count times the sector size. For example, a 614,400-byte ISO has 300 sectors,
            // so the raw .bin is 705,600 bytes.
            Assert.Equal(new FileInfo(iso).Length / 2048 * size, new FileInfo(files.PathOf($"disc{size}.bin")).Length);
            using (var session = registry.Require(cue).Open(cue))
                TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src")), TestFiles.ImageFiles(session.Root));

            // Both the 2048-byte and 2352-byte sheets convert back to identical ISO bytes.
            DefaultCatalog.Convert(registry, cue, files.PathOf($"back{size}.iso"), job);
            Assert.True(SameBytes(iso, files.PathOf($"back{size}.iso")));
        }

        // A BIN/CUE source rewritten as BIN/CUE, a dump with a header, and ISO to ISO.
        DefaultCatalog.Convert(registry, files.PathOf("disc2352.cue"), files.PathOf("again.cue"), null);
        // Without the raw flag, the new .bin holds 2048-byte sectors, so it equals the ISO.
        Assert.True(SameBytes(iso, files.PathOf("again.bin")));
        // The 150 leading sectors must be skipped to get the ISO back.
        File.WriteAllBytes(files.PathOf("dump.mdf"), FormatsExtraTests.RawMode1(File.ReadAllBytes(iso), leadingSectors: 150));
        DefaultCatalog.Convert(registry, files.PathOf("dump.mdf"), files.PathOf("dump.iso"), null);
        Assert.True(SameBytes(iso, files.PathOf("dump.iso")));
        var copyJob = new RecordingJob();
        DefaultCatalog.Convert(registry, iso, files.PathOf("copy.iso"), copyJob);
        Assert.True(SameBytes(iso, files.PathOf("copy.iso")));
        Assert.Equal(100, copyJob.Reports[^1].Percent);
    }

    [Fact]
    public void Rebuild_routes_carry_the_files_and_label_between_formats()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var registry = TestFiles.Registry();
        var expected = TestFiles.HostFiles(files.PathOf("src"));

        var dsim = files.PathOf("converted.dsim");
        DefaultCatalog.Convert(registry, iso, dsim, new RecordingJob());
        DefaultCatalog.Convert(registry, dsim, files.PathOf("from-dsim.iso"), new RecordingJob());
        ZipFile.CreateFromDirectory(files.PathOf("src"), files.PathOf("source.zip"));
        DefaultCatalog.Convert(registry, files.PathOf("source.zip"), files.PathOf("from-zip.iso"), new RecordingJob());
        // A source the BIN/CUE writer can't take directly is rebuilt into a sheet.
        DefaultCatalog.Convert(registry, dsim, files.PathOf("from-dsim.cue"), new RecordingJob(), rawMode12352: true);
        // A sheet and an optical dump converted to DSIM become DSIM containers, not ISO bytes.
        DefaultCatalog.Convert(registry, iso, files.PathOf("disc.cue"), null);
        File.WriteAllBytes(files.PathOf("dump.mdf"), FormatsExtraTests.RawMode1(File.ReadAllBytes(iso), leadingSectors: 150));
        DefaultCatalog.Convert(registry, files.PathOf("disc.cue"), files.PathOf("from-cue.dsim"), new RecordingJob());
        DefaultCatalog.Convert(registry, files.PathOf("dump.mdf"), files.PathOf("from-mdf.dsim"), new RecordingJob());

        // The ZIP's expected label is its file name in upper case.
        foreach (var (name, label) in new[] { ("converted.dsim", "TESTDISC"), ("from-dsim.iso", "TESTDISC"), ("from-zip.iso", "SOURCE"), ("from-dsim.cue", "TESTDISC"), ("from-cue.dsim", "TESTDISC"), ("from-mdf.dsim", "TESTDISC") })
        {
            var path = files.PathOf(name);
            var format = registry.Require(path);
            using var session = format.Open(path);
            if (name.EndsWith(".dsim")) Assert.Equal("DSIM", format.Name);
            Assert.Equal(label, session.Info.VolumeLabel);
            TestFiles.SameFiles(expected, TestFiles.ImageFiles(session.Root));
        }
        // The raw flag gave 2352-byte sectors.
        Assert.Equal(0, new FileInfo(files.PathOf("from-dsim.bin")).Length % 2352);
    }

    [Fact]
    public void Mount_cache_turns_a_cue_and_a_dsim_into_a_cached_iso_it_reuses()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var registry = TestFiles.Registry();
        DefaultCatalog.Convert(registry, iso, files.PathOf("disc.cue"), null, rawMode12352: true);
        DefaultCatalog.Convert(registry, iso, files.PathOf("disc.dsim"), null);
        // Counts real conversions, so cache hits can be told apart.
        var converts = 0;
        // As UniversalMounter hands MainWindow's converter to the cache.
        void Convert(string input, string output, IJobContext? job)
        {
            converts++;
            DefaultCatalog.Convert(registry, input, output, job);
        }

        foreach (var source in new[] { files.PathOf("disc.cue"), files.PathOf("disc.dsim") })
        {
            var cached = MountCache.EnsureIso(source, Convert, new RecordingJob());
            Assert.Equal(MountCache.IsoPathFor(source), cached);
            // The second call returns the same path.
            Assert.Equal(cached, MountCache.EnsureIso(source, Convert, null));
            using var session = registry.Require(cached).Open(cached);
            TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src")), TestFiles.ImageFiles(session.Root));
        }
        // One conversion per source: the repeat calls reused the cached ISO.
        Assert.Equal(2, converts);
        // No partial output may remain in the cache.
        Assert.Empty(Directory.EnumerateFiles(MountCache.Root, "*.part*"));
    }
}
