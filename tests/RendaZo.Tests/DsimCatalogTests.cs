using RendaZo.Catalog;
using RendaZo.Core;
using RendaZo.Formats.Dsim;

namespace RendaZo.Tests;

public class DsimCatalogTests
{
    [Fact]
    public void Iso_converts_to_dsim_and_back_with_the_same_files()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var registry = DefaultCatalog.Create();
        var dsim = files.PathOf("converted.dsim");
        var back = files.PathOf("back.iso");

        DefaultCatalog.Convert(registry, iso, dsim, new RecordingJob());
        DefaultCatalog.Convert(registry, dsim, back, new RecordingJob());

        var expected = TestFiles.HostFiles(files.PathOf("src"));
        using (var session = registry.Require(dsim).Open(dsim))
        {
            Assert.IsType<DsimImageFormat>(registry.Require(dsim));
            Assert.Equal("TESTDISC", session.Info.VolumeLabel);
            TestFiles.SameFiles(expected, TestFiles.ImageFiles(session.Root));
        }
        using (var session = registry.Require(back).Open(back))
        {
            Assert.Equal("TESTDISC", session.Info.VolumeLabel);
            TestFiles.SameFiles(expected, TestFiles.ImageFiles(session.Root));
        }
    }
}
