/*
 * Tests the media layer: the persisted MountSessionStore, the slot limit in UniversalMounter,
 * drive letter allocation and normalising, a blank 1.44 MB floppy checked with mtools, and ffmpeg
 * audio conversion. The store is shared state saved to a file, so tests that use it clear it
 * before starting and empty it again before they end. Mounting and dismounting reach the platform
 * step and fail here, so the tests check what is decided before that point.
 */
using RendaZo.Core;
using RendaZo.Localization;
using RendaZo.Media;

namespace RendaZo.Tests;

/// <summary>Virtual drive slots and letters, mount records, the mount cache, floppy images and audio.</summary>
public class MediaTests
{
    [Fact]
    public void Full_slots_refuse_a_new_source_but_not_a_remount()
    {
        using var files = new TestFiles();
        MountSessionStore.Clear();
        var mounted = files.PathOf("first.iso");
        MountSessionStore.Add(new MountRecord { Source = mounted, MountedPath = mounted, DriveLetter = "E:" });
        // One slot, already filled by first.iso's record.
        var mounter = new UniversalMounter { MaxSlots = 1 };

        var full = Assert.Throws<VirtualDriveFullException>(() => mounter.Mount(files.PathOf("second.iso"), null, (_, _, _) => { }));
        // The exception carries the limit that was hit.
        Assert.Equal(1, full.MaxSlots);
        // A source already recorded passes the slot rule and goes on to the Windows mount.
        Assert.Throws<PlatformNotSupportedException>(() => mounter.Mount(mounted, null, (_, _, _) => { }));
        MountSessionStore.Clear();
    }

    [Fact]
    public void Preferred_free_letter_is_given_and_a_taken_one_is_replaced_by_a_free_one()
    {
        string[] occupied = [@"C:\", "D:", "e"];
        // Occupied entries are normalised before comparison, so "C:\", "D:" and "e" take C, D and
        // E, and the free preference "g" is returned as "G:".
        Assert.Equal("G:", DriveLetterAllocator.Allocate("g", occupied));
        // E is taken, so a free letter is given instead; a null preference gets the same one.
        Assert.Equal("F:", DriveLetterAllocator.Allocate(@"E:\", occupied));
        Assert.Equal("F:", DriveLetterAllocator.Allocate(null, occupied));
        // With D to Z taken the result is null although A, B and C are free, so those letters are
        // never handed out.
        Assert.Null(DriveLetterAllocator.Allocate(null, "DEFGHIJKLMNOPQRSTUVWXYZ".Select(letter => letter + ":")));
    }

    [Fact]
    public void Slot_counts_and_letters_are_kept_to_what_settings_offer()
    {
        // Slot counts are held to 1..8: -3 and 0 rise to 1, 4 is kept and 12 falls to 8.
        Assert.Equal([1, 1, 4, 8], new[] { -3, 0, 4, 12 }.Select(DriveLetterAllocator.ClampSlots));
        Assert.Equal("E:", DriveLetterAllocator.Normalize("e"));
        // Surrounding whitespace and the trailing backslash are removed, and the letter is
        // uppercased.
        Assert.Equal("E:", DriveLetterAllocator.Normalize(@" E:\ "));
        Assert.Null(DriveLetterAllocator.Normalize(""));
        Assert.Null(DriveLetterAllocator.Normalize(null));
        Assert.Null(DriveLetterAllocator.Normalize("EF:"));
        Assert.Null(DriveLetterAllocator.Normalize("1:"));
    }

    [Fact]
    public void Mount_records_persist_and_are_found_by_letter()
    {
        using var files = new TestFiles();
        MountSessionStore.Clear();
        var source = files.PathOf("disc.cue");
        var cached = files.PathOf("cache.iso");
        MountSessionStore.Add(new MountRecord { Source = source, MountedPath = cached, DriveLetter = "G:", Backend = "windows-cache" });
        // The same source is added again with a new letter, and the second record replaces the
        // first, so one record remains, on H:.
        MountSessionStore.Add(new MountRecord { Source = source, MountedPath = cached, DriveLetter = "H:", Backend = "windows-cache" });

        // Records are written to mounts.json under the user's application data folder.
        var storeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RendaZo", "mounts.json");
        Assert.Contains("windows-cache", File.ReadAllText(storeFile));
        var record = Assert.Single(MountSessionStore.List());
        Assert.Equal("H:", record.DriveLetter);
        Assert.Equal(source, MountSessionStore.Find("h")!.Source);
        Assert.Equal(source, MountSessionStore.Find(@"H:\")!.Source);
        // Find matches a drive letter in any form, or the mounted path.
        Assert.Equal(source, MountSessionStore.Find(cached)!.Source);
        // The replaced record's letter no longer matches anything.
        Assert.Null(MountSessionStore.Find("G:"));
        MountSessionStore.Remove(source);
        Assert.Empty(MountSessionStore.List());
    }

    [Fact]
    public void A_failed_dismount_keeps_its_record_and_is_reported()
    {
        using var files = new TestFiles();
        MountSessionStore.Clear();
        var mounter = new UniversalMounter();
        // Here no external virtual drive is installed, and the Windows dismount fails.
        foreach (var backend in new[] { "wincdemu", "windows" })
        {
            var source = files.PathOf(backend + ".iso");
            MountSessionStore.Add(new MountRecord { Source = source, MountedPath = source, Backend = backend });
            // Dismount fails for each backend, and the record stays in the store.
            Assert.Throws<ImageFormatException>(() => mounter.Dismount(source));
            Assert.NotNull(MountSessionStore.Find(source));
        }
        MountSessionStore.Clear();
    }

    [Fact]
    public void Blank_floppy_is_an_empty_fat12_volume_that_takes_files()
    {
        using var files = new TestFiles();
        var image = files.PathOf("floppy.img");
        var job = new RecordingJob();
        FloppyImages.CreateBlank(image, job);

        // 1,474,560 bytes = 2880 sectors of 512, the 1.44 MB floppy size.
        Assert.Equal(1_474_560, new FileInfo(image).Length);
        Assert.Equal(100, job.Reports[^1].Percent);
        var info = TestFiles.Run("minfo", "-i", image, "::");
        Assert.Contains("disk type=\"FAT12   \"", info);
        Assert.Contains("media descriptor byte: 0xf0", info);
        Assert.Contains("sectors per fat: 9", info);
        var empty = TestFiles.Run("mdir", "-i", image, "::");
        Assert.Contains("No files", empty);
        // Free space is 16,896 bytes (33 sectors of 512) short of the image size, the room taken
        // by the boot sector, FATs and root directory.
        Assert.Contains("1 457 664 bytes free", empty);
        var note = files.Write("note.txt", "on a floppy");
        // mtools opens the image file directly through -i, with :: naming its root.
        TestFiles.Run("mcopy", "-i", image, note, "::NOTE.TXT");
        Assert.Contains("NOTE", TestFiles.Run("mdir", "-i", image, "::"));
        Assert.Equal("on a floppy", TestFiles.Run("mtype", "-i", image, "::NOTE.TXT"));
        // No floppy drive letters are found on this machine.
        Assert.Empty(FloppyImages.FloppyLetters());
    }

    [Fact]
    public void Audio_converts_a_wav_to_mp3_and_ffmpeg_failures_surface()
    {
        using var files = new TestFiles();
        var wav = files.PathOf("tone.wav");
        // ffmpeg's lavfi source synthesises half a second of a 440 Hz sine into the WAV input.
        TestFiles.Run("ffmpeg", "-hide_banner", "-nostdin", "-f", "lavfi", "-i", "sine=frequency=440:duration=0.5", wav);
        var mp3 = files.PathOf("tone.mp3");
        var job = new RecordingJob();

        new AudioConverter().Convert(wav, mp3, job);
        // ffprobe must report one stream, encoded as mp3 audio.
        Assert.Equal("mp3,audio", TestFiles.Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name,codec_type", "-of", "csv=p=0", mp3).Trim());
        // Exactly two progress messages, in this order, taken from the localised texts.
        Assert.Equal([L.T("Progress.Ffmpeg"), L.T("Progress.AudioConverted")], job.Reports.Select(report => report.Message));

        var text = files.Write("notes.txt", "no sound here");
        // A text file is not audio, so the ffmpeg failure surfaces as ImageFormatException; a null
        // job is allowed.
        Assert.Throws<ImageFormatException>(() => new AudioConverter().Convert(text, files.PathOf("notes.mp3"), null));
    }
}
