using RendaZo.Catalog;
using RendaZo.Core;

namespace RendaZo.Tests;

public class BinCueCatalogTests
{
    [Fact]
    public void Catalog_converts_iso_to_bin_cue_2048_and_2352_and_back_to_the_same_files_and_bytes()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var registry = DefaultCatalog.Create();
        foreach (var raw in new[] { false, true })
        {
            var cue = files.PathOf($"disc{(raw ? 2352 : 2048)}.cue");
            DefaultCatalog.Convert(registry, iso, cue, new RecordingJob(), raw);
            using (var session = registry.Require(cue).Open(cue))
                TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src")), TestFiles.ImageFiles(session.Root));

            var back = files.PathOf($"back{(raw ? 2352 : 2048)}.iso");
            DefaultCatalog.Convert(registry, cue, back, new RecordingJob());
            Assert.True(File.ReadAllBytes(iso).AsSpan().SequenceEqual(File.ReadAllBytes(back)));
        }
    }
}
