/*
 * Exercises the extra image formats end to end: raw CD dumps that RawMode1 builds from a plain
 * ISO, ZIP and 7z archives, a WIM captured by wimlib, a raw disk read through DiscUtils, optical
 * drive path forms and the WAV view of CD audio. Each test makes its input with TestFiles or an
 * outside tool, lets the registry pick a format, opens a session and compares its tree and
 * extracted files with the host source. Raw dumps must also convert back to exactly the source
 * ISO's bytes.
 */
using System.IO.Compression;
using System.Text;
using RendaZo.Core;
using RendaZo.Formats.Extra;
using RendaZo.Formats.Iso;

namespace RendaZo.Tests;

public class FormatsExtraTests
{
    /// <summary>
    /// Each 2048-byte sector wrapped as a MODE1/2352 sector: sync, header, data, zeroed EDC/ECC;
    /// a 2448-byte sector adds zeroed subchannel bytes.
    /// </summary>
    internal static byte[] RawMode1(byte[] iso, int leadingSectors = 0, int sectorSize = 2352)
    {
        // Integer division counts whole 2048-byte ISO blocks; any trailing partial block is not
        // copied.
        var sectors = iso.Length / 2048;
        // Leading sectors are allocated but never written, so they stay all zero; the product is
        // taken in long before the array is sized.
        var raw = new byte[(leadingSectors + sectors) * (long)sectorSize];
        for (var i = 0; i < sectors; i++)
        {
            // ISO block i lands after the leading sectors, at byte (leadingSectors + i) *
            // sectorSize; with 150 leading 2352-byte sectors, block 0 starts at byte 352,800.
            var sector = raw.AsSpan((leadingSectors + i) * sectorSize, sectorSize);
            // Bytes 1 to 10 become 0xFF while bytes 0 and 11 stay zero, giving the 12-byte sync
            // pattern that opens a raw sector.
            sector[1..11].Fill(0xFF);
            // Addresses count from 150, the two-second offset at which CD addressing starts;
            // leading sectors are not counted, so ISO block 0 is stamped 00:02:00 whatever the
            // header length.
            var msf = i + 150;
            // Minutes, seconds and frames at 75 frames per second, each in BCD; i = 4350 gives
            // 4500 frames = 60 seconds, so 01:00:00.
            sector[12] = Bcd(msf / 75 / 60);
            sector[13] = Bcd(msf / 75 % 60);
            sector[14] = Bcd(msf % 75);
            // Mode byte 1 marks a MODE1 sector, so user data starts at byte 16, the "+16" the
            // opened session reports in its notes.
            sector[15] = 1;
            iso.AsSpan(i * 2048, 2048).CopyTo(sector[16..]);
        }
        return raw;
    }

    /// <summary>
    /// Packs a two-digit value into binary-coded decimal with the tens in the high nibble: 42
    /// becomes 4 * 16 + 2 = 0x42.
    /// </summary>
    private static byte Bcd(int value) => (byte)(value / 10 * 16 + value % 10);

    [Fact]
    public void Raw_dumps_and_descriptors_open_extract_and_convert_to_the_same_iso()
    {
        using var files = new TestFiles();
        var iso = File.ReadAllBytes(files.MakeIso());
        var expected = TestFiles.HostFiles(files.PathOf("src"));
        File.WriteAllBytes(files.PathOf("raw.img"), RawMode1(iso));
        // A header of whole raw sectors before the track, found by the scan.
        File.WriteAllBytes(files.PathOf("headed.nrg"), RawMode1(iso, leadingSectors: 150));
        // The same 150-sector header, but every sector carries 96 extra zero bytes that detection
        // must account for.
        File.WriteAllBytes(files.PathOf("headed2448.nrg"), RawMode1(iso, leadingSectors: 150, sectorSize: 2448));
        File.WriteAllBytes(files.PathOf("clone.img"), RawMode1(iso));
        // The descriptor holds no track data; it is expected to open the ISO's tree from clone.img
        // written beside it, unlike lonely.mds below, which has no such file.
        File.WriteAllText(files.PathOf("clone.ccd"), "[CloneCD]\nVersion=3\n");
        var registry = TestFiles.Registry();

        // Each input is paired with the sector size its notes must report; clone.ccd is listed
        // rather than clone.img, so the descriptor is what gets opened.
        foreach (var (name, size) in new[] { ("raw.img", 2352), ("headed.nrg", 2352), ("clone.ccd", 2352), ("headed2448.nrg", 2448) })
        {
            var path = files.PathOf(name);
            using (var session = registry.Require(path).Open(path))
            {
                Assert.Equal("Optical dump", session.FormatName);
                Assert.Equal("TESTDISC", session.Info.VolumeLabel);
                Assert.Equal($"Cooked MODE1 from {size}-byte sectors (user +16).", session.Info.Notes);
                TestFiles.SameFiles(expected, TestFiles.ImageFiles(session.Root));
                session.Extract("/docs", files.PathOf("out-" + name));
                TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src", "docs")), TestFiles.HostFiles(files.PathOf("out-" + name)));
            }

            var converted = files.PathOf(name + ".iso");
            // Conversion must keep only the 2048-byte user blocks, dropping header sectors, sync,
            // address, EDC/ECC and subchannel bytes, so the output equals the source ISO byte for
            // byte.
            OpticalDumpFormat.ConvertToIso(path, converted);
            Assert.True(iso.AsSpan().SequenceEqual(File.ReadAllBytes(converted)), name);
        }

        // A cooked .img is a plain ISO and left to the ISO format; a descriptor without its data
        // file is opened by nothing.
        File.Copy(files.PathOf("image.iso"), files.PathOf("cooked.img"));
        Assert.IsType<IsoImageFormat>(registry.Require(files.PathOf("cooked.img")));
        File.WriteAllText(files.PathOf("lonely.mds"), "MEDIA DESCRIPTOR");
        Assert.Throws<ImageFormatException>(() => registry.Require(files.PathOf("lonely.mds")));
    }

    [Fact]
    public void Only_bare_drive_forms_name_an_optical_drive()
    {
        foreach (var form in new[] { "E:", @"e:\", @"\\.\E:", "E:/" })
        {
            // Each accepted form, with or without a backslash, forward slash or device prefix and
            // in either case, yields the device path \\.\E: and the letter E:.
            Assert.True(OpticalDevicePath.TryNormalize(form, out var device, out var letter), form);
            Assert.Equal(@"\\.\E:", device);
            Assert.Equal("E:", letter);
        }
        // Refused: file paths, the drive-relative "E:x", a physical drive device path and the
        // empty string.
        foreach (var path in new[] { @"C:\x.iso", "/tmp/x.iso", "x.iso", "E:x", @"\\.\PhysicalDrive0", "" })
            Assert.False(OpticalDevicePath.TryNormalize(path, out _, out _), path);
        // Not Windows: no drive letter is a CD drive, so the first format in the catalog passes on.
        Assert.False(new OpticalDriveFormat().CanOpen("E:"));
    }

    [Theory]
    [InlineData("tree.zip")]
    [InlineData("tree.7z")]
    public void Archives_with_nested_folders_open_list_and_extract(string name)
    {
        using var files = new TestFiles();
        var source = files.HostTree();
        var path = files.PathOf(name);
        // CreateFromDirectory stores the folder's contents without the folder itself, as does the
        // "*" wildcard given to 7z, so both archives have docs, empty and readme.txt at their
        // root.
        if (name.EndsWith(".zip")) ZipFile.CreateFromDirectory(source, path);
        else TestFiles.Run("7z", "a", path, Path.Combine(source, "*"));

        using var session = TestFiles.Registry().Require(path).Open(path);
        Assert.Equal("Archive", session.FormatName);
        // The label comes from the archive's file name without its extension.
        Assert.Equal("tree", session.Info.VolumeLabel);
        TestFiles.SameFiles(TestFiles.HostFiles(source), TestFiles.ImageFiles(session.Root));
        Assert.Equal(["docs", "empty", "readme.txt"], session.Root.GetChildren().Select(entry => entry.Name));
        // Lookup ignores case ("/DOCS" finds docs); note.txt holds "deep note", which is 9 bytes.
        Assert.Equal(9, session.Find("/DOCS/deep/note.txt")!.Size);
        session.Extract("/docs", files.PathOf("out"));
        TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src", "docs")), TestFiles.HostFiles(files.PathOf("out")));
    }

    [Fact]
    public void Wim_captured_by_wimlib_opens_lists_and_extracts()
    {
        using var files = new TestFiles();
        var source = files.HostTree();
        var wim = files.PathOf("tree.wim");
        // Captures the host tree as a single image named TESTWIM, which must become the label,
        // with the notes reporting index 1 as the opened image.
        TestFiles.Run("wimlib-imagex", "capture", source, wim, "TESTWIM");

        using (var session = TestFiles.Registry().Require(wim).Open(wim))
        {
            Assert.Equal("WIM", session.FormatName);
            Assert.Equal("TESTWIM", session.Info.VolumeLabel);
            Assert.Equal("1 image(s); opened index 1.", session.Info.Notes);
            TestFiles.SameFiles(TestFiles.HostFiles(source), TestFiles.ImageFiles(session.Root));
            Assert.Contains(session.Root.GetChildren(), entry => entry is { Name: "empty", IsDirectory: true });
            var note = session.Find("/docs/deep/note.txt")!;
            Assert.Equal(9, note.Size);
            // The WIM's stored time must match the host file's UTC write time within one second.
            Assert.Equal(File.GetLastWriteTimeUtc(files.PathOf("src", "docs", "deep", "note.txt")), note.LastWriteTimeUtc!.Value, TimeSpan.FromSeconds(1));
            Assert.Null(session.Find("/docs/missing.txt"));
            session.Extract("/docs", files.PathOf("out"));
            TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src", "docs")), TestFiles.HostFiles(files.PathOf("out")));
        }

        File.WriteAllText(files.PathOf("fake.wim"), "not a wim");
        // A file named .wim that is not a WIM must fail with the WIM format's own message rather
        // than some other exception type.
        var error = Assert.Throws<ImageFormatException>(() => TestFiles.Registry().Require(files.PathOf("fake.wim")).Open(files.PathOf("fake.wim")));
        Assert.StartsWith("Failed to open WIM/ESD", error.Message);
    }

    [Fact]
    public void Raw_disk_holding_an_iso_volume_lists_its_files_through_discutils()
    {
        using var files = new TestFiles();
        var iso = files.MakeIso();
        DiscUtilsBootstrap.Ensure();
        var stream = File.OpenRead(iso);
        // The ISO file is read as a whole raw disk; the virtual disk format must find the ISO 9660
        // volume on it and report its label and tree.
        using (var session = VirtualDiskFormat.OpenDisk(iso, new RawDeviceDisk(stream, RawDeviceDisk.QueryLength(stream))))
        {
            Assert.Equal("Virtual disk", session.FormatName);
            Assert.Equal("TESTDISC", session.Info.VolumeLabel);
            TestFiles.SameFiles(TestFiles.HostFiles(files.PathOf("src")), TestFiles.ImageFiles(session.Root));
            Assert.True(session.Find("/docs/deep")!.IsDirectory);
        }
        // The session owned the disk, and the disk the stream.
        Assert.False(stream.CanRead);

        // Disk formats whose DiscUtils packages are not served end in the code's own error.
        File.WriteAllBytes(files.PathOf("disk.vhd"), new byte[4096]);
        // Both files are 4096 zero bytes, so opening fails, and each failure must come wrapped in
        // ImageFormatException with that format's own text.
        File.WriteAllBytes(files.PathOf("disk.dmg"), new byte[4096]);
        var registry = TestFiles.Registry();
        Assert.Contains("Could not open virtual disk", Assert.Throws<ImageFormatException>(() => registry.Require(files.PathOf("disk.vhd")).Open(files.PathOf("disk.vhd"))).Message);
        Assert.Contains("Could not open DMG", Assert.Throws<ImageFormatException>(() => registry.Require(files.PathOf("disk.dmg")).Open(files.PathOf("disk.dmg"))).Message);
    }

    [Fact]
    public void Wav_view_of_cd_audio_has_a_riff_header_with_the_pcm_sizes()
    {
        var pcm = new byte[2352 * 3];
        // Seeded so the samples are the same on every run; 2352 * 3 = 7056 bytes, three CD audio
        // sectors.
        new Random(3).NextBytes(pcm);
        using var wav = new WavPcmStream(new MemoryStream(pcm));
        // The WAV view puts a 44-byte header before the PCM: 7056 + 44 = 7100.
        Assert.Equal(pcm.Length + 44, wav.Length);
        var bytes = new byte[wav.Length];
        wav.ReadExactly(bytes);

        Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
        // The RIFF size counts everything after its first 8 bytes: the remaining 36 header bytes
        // plus 7056 data bytes = 7092.
        Assert.Equal(pcm.Length + 36, BitConverter.ToInt32(bytes, 4));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(bytes, 8, 8));
        Assert.Equal(16, BitConverter.ToInt32(bytes, 16));
        Assert.Equal(1, BitConverter.ToInt16(bytes, 20));
        Assert.Equal(2, BitConverter.ToInt16(bytes, 22));
        Assert.Equal(44_100, BitConverter.ToInt32(bytes, 24));
        // Byte rate is 44,100 samples * 2 channels * 2 bytes = 176,400; block align below is 2
        // channels * 2 bytes = 4.
        Assert.Equal(176_400, BitConverter.ToInt32(bytes, 28));
        Assert.Equal(4, BitConverter.ToInt16(bytes, 32));
        Assert.Equal(16, BitConverter.ToInt16(bytes, 34));
        Assert.Equal("data", Encoding.ASCII.GetString(bytes, 36, 4));
        Assert.Equal(pcm.Length, BitConverter.ToInt32(bytes, 40));
        Assert.True(pcm.AsSpan().SequenceEqual(bytes.AsSpan(44)));

        // A seek lands in the samples, past the header.
        wav.Position = 44 + 1000;
        // Position 1044 is 1000 bytes into the samples, so these 10 bytes must equal
        // pcm[1000..1010].
        var tail = new byte[10];
        wav.ReadExactly(tail);
        Assert.True(pcm.AsSpan(1000, 10).SequenceEqual(tail));
    }
}
