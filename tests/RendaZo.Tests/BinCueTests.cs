using RendaZo.Core;
using RendaZo.Formats.BinCue;
using RendaZo.Formats.Extra;
using RendaZo.Formats.Iso;

namespace RendaZo.Tests;

public class BinCueTests
{
    [Fact]
    public void Cue_sheets_and_a_lone_bin_open_list_and_extract()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        BinCueImageFormat.ConvertToBinCue(iso, files.PathOf("cooked.cue"), null);
        BinCueImageFormat.ConvertToBinCue(iso, files.PathOf("raw.cue"), null, rawMode12352: true);
        // Audio before and after the data track, which starts after a pregap: the data track is
        // found by its INDEX 01 and ends where the next track begins.
        var track = File.ReadAllBytes(files.PathOf("raw.bin"));
        // Ten audio sectors of 2352 bytes come before the data track and five after it.
        File.WriteAllBytes(files.PathOf("mixed data.bin"), [.. new byte[10 * 2352], .. track, .. new byte[5 * 2352]]);
        // The first sector of track 3, written below as minutes, seconds and frames at 75 frames a
        // second. For example, 4575 gives 01:01:00. Cue times count from the start of the file and
        // have no 150-frame offset.
        var end = 10 + track.Length / 2352;
        // INDEX 00 at frame 8 marks a two-sector pregap. The data itself starts at INDEX 01, frame
        // 10.
        File.WriteAllText(files.PathOf("mixed.cue"),
            "REM mixed\nFILE \"mixed data.bin\" BINARY\n  TRACK 01 AUDIO\n    INDEX 01 00:00:00\n" +
            "  TRACK 02 MODE1/2352\n    INDEX 00 00:00:08\n    INDEX 01 00:00:10\n" +
            $"  TRACK 03 AUDIO\n    INDEX 01 {end / 4500:00}:{end / 75 % 60:00}:{end % 75:00}\n");
        var registry = TestFiles.Registry();

        foreach (var name in new[] { "cooked.cue", "raw.cue", "raw.bin", "mixed.cue" })
        {
            var path = files.PathOf(name);
            Assert.IsType<BinCueImageFormat>(registry.Require(path));
            using var session = registry.Require(path).Open(path);
            Assert.Equal("TESTDISC", session.Info.VolumeLabel);
            Assert.Equal(path, session.SourcePath);
            TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src")), TestFiles.ImageFiles(session.Root));
            session.Extract("/docs", files.PathOf("out-" + name));
            TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src", "docs")), TestFiles.HostFiles(files.PathOf("out-" + name)));
        }
        BinCueImageFormat.ConvertToIso(files.PathOf("mixed.cue"), files.PathOf("mixed.iso"));
        // Only the sectors from track 2's INDEX 01 up to track 3 are kept, so the result equals
        // the source ISO byte for byte.
        Assert.True(File.ReadAllBytes(iso).AsSpan().SequenceEqual(File.ReadAllBytes(files.PathOf("mixed.iso"))));

        // A MODE1/2048 .bin is a plain ISO and opens as one; a sheet whose data file is missing,
        // or that holds only audio, is opened by nothing.
        using (var plain = registry.Require(files.PathOf("cooked.bin")).Open(files.PathOf("cooked.bin")))
            Assert.Equal("ISO", plain.FormatName);
        File.WriteAllText(files.PathOf("lost.cue"), "FILE \"lost.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n");
        File.WriteAllText(files.PathOf("audio.cue"), "FILE \"raw.bin\" BINARY\n  TRACK 01 AUDIO\n    INDEX 01 00:00:00\n");
        Assert.Throws<ImageFormatException>(() => registry.Require(files.PathOf("lost.cue")));
        Assert.Throws<ImageFormatException>(() => registry.Require(files.PathOf("audio.cue")));
    }

    [Fact]
    public void Composed_image_saved_as_cue_2048_then_raw_over_it_reopens()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        var extra = files.Write("host/extra.txt", "extra file");
        var registry = TestFiles.Registry();
        var dest = files.PathOf("saved.cue");
        using (var session = registry.Require(iso).Open(iso))
        {
            var composition = new ImageComposition(session);
            composition.Add(extra, "/extra.txt");
            composition.Remove("/readme.txt");
            // The second save replaces the pair the first one left.
            foreach (var raw in new[] { false, true })
                TestFiles.Save(registry, dest, new ImageCreateRequest
                {
                    VolumeLabel = composition.VolumeLabel,
                    UseJoliet = composition.UseJoliet,
                    RawMode12352 = raw,
                    Items = HostDirectoryEntry.Collect(composition.Root).ToArray()
                });
        }

        Assert.Contains("FILE \"saved.bin\" BINARY", File.ReadAllText(dest));
        Assert.Contains("MODE1/2352", File.ReadAllText(dest));
        // No file whose name starts with a dot may be left behind in the root.
        Assert.Empty(Directory.EnumerateFiles(files.Root, ".*"));
        var expected = TestFiles.HostFiles(files.PathOf("src"));
        expected.Remove("readme.txt");
        expected["extra.txt"] = "extra file"u8.ToArray();
        using var saved = registry.Require(dest).Open(dest);
        TestFiles.SameFiles(expected, TestFiles.ImageFiles(saved.Root));
    }

    [Fact]
    public void Raw_sector_edc_and_ecc_match_the_ecma_130_definitions()
    {
        using var files = new TestFiles();
        BinCueImageFormat.ConvertToBinCue(files.MakeIso(), files.PathOf("raw.cue"), null, rawMode12352: true);
        var bin = File.ReadAllBytes(files.PathOf("raw.bin"));
        // The sector holding the start of the random file: non-trivial data at a non-zero LBA.
        var big = File.ReadAllBytes(files.PathOf("src", "docs", "big.bin"));
        // Compares the user data, which follows the 12-byte sync and the 4-byte header in each
        // sector.
        var lba = Enumerable.Range(0, bin.Length / 2352).First(i => bin.AsSpan(i * 2352 + 16, 2048).SequenceEqual(big.AsSpan(0, 2048)));

        var expected = new byte[2352];
        // Sync pattern: 00, ten FF bytes, 00.
        expected.AsSpan(1, 10).Fill(0xFF);
        static byte Bcd(int value) => (byte)(value / 10 * 16 + value % 10);
        // The header holds absolute time, which is LBA plus 150 frames, in BCD. For example, LBA
        // 20 gives 170 frames, stored as 0x00 0x02 0x20. The mode byte is 1.
        var frames = lba + 150;
        (expected[12], expected[13], expected[14], expected[15]) = (Bcd(frames / 4500), Bcd(frames / 75 % 60), Bcd(frames % 75), 1);
        big.AsSpan(0, 2048).CopyTo(expected.AsSpan(16));
        // Reflected CRC over bytes 0 to 2063, stored at 2064 in the byte order of BitConverter.
        // Bytes 2068 to 2075 stay zero.
        uint edc = 0;
        foreach (var value in expected.AsSpan(0, 2064))
        {
            edc ^= value;
            for (var bit = 0; bit < 8; bit++) edc = (edc & 1) != 0 ? (edc >> 1) ^ 0xD8018001 : edc >> 1;
        }
        BitConverter.GetBytes(edc).CopyTo(expected, 2064);
        // Word n of the parity area is bytes 12+2n (LSB plane) and 13+2n (MSB plane).
        Parity(expected, 43, 24, (n, m) => 43 * m + n, 1032);
        Parity(expected, 26, 43, (n, m) => (44 * m + 43 * n) % 1118, 1118);

        Assert.Equal(expected, bin.AsSpan(lba * 2352, 2352).ToArray());
    }

    /// <summary>
    /// Solves each vector's two check equations of ECMA-130 Annex A, Σv = 0 and Σα^(len+1-i)·v = 0
    /// over GF(2^8) with x^8+x^4+x^3+x^2+1, for its two parity bytes by trying every value.
    /// </summary>
    private static void Parity(byte[] sector, int vectors, int length, Func<int, int, int> word, int parityWord)
    {
        // Multiplication in GF(2^8) by shift and add, reducing by 0x11D.
        static int Mul(int a, int b) => b == 0 ? 0 : ((b & 1) != 0 ? a : 0) ^ Mul((a << 1) ^ ((a & 0x80) != 0 ? 0x11D : 0), b >> 1);
        for (var n = 0; n < vectors; n++)
            for (var plane = 0; plane < 2; plane++)
            {
                int sum = 0, weighted = 0;
                for (var m = 0; m < length; m++)
                {
                    var value = sector[12 + 2 * word(n, m) + plane];
                    var power = 1;
                    // α^(length+1-m). The two parity bytes then take exponents 1 and 0.
                    for (var k = 0; k < length + 1 - m; k++) power = Mul(power, 2);
                    sum ^= value;
                    weighted ^= Mul(power, value);
                }
                // Parity bytes p0 and p1 = p0 ^ sum make both sums zero. This needs α·p0 ^ p0 ^
                // sum = weighted, and Single proves there is exactly one such p0.
                var p0 = Enumerable.Range(0, 256).Single(p => (Mul(2, p) ^ sum ^ p) == weighted);
                sector[12 + 2 * (parityWord + n) + plane] = (byte)p0;
                sector[12 + 2 * (parityWord + vectors + n) + plane] = (byte)(p0 ^ sum);
            }
    }
}
