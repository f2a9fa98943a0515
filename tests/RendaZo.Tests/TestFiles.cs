using System.Diagnostics;
using RendaZo.Core;

namespace RendaZo.Tests;

/// <summary>A temporary folder per test, with a small host tree to build images from.</summary>
public sealed class TestFiles : IDisposable
{
    public TestFiles()
    {
        Root = Directory.CreateTempSubdirectory("rendazo-test-").FullName;
    }

    public string Root { get; }

    public string PathOf(params string[] parts) => Path.Combine([Root, .. parts]);

    public string Write(string relative, string text)
    {
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A host folder "src" with nested folders, a small file and one larger than a buffer.</summary>
    public string HostTree()
    {
        Write("src/readme.txt", "hello image");
        Write("src/docs/guide.txt", "guide text");
        Write("src/docs/deep/note.txt", "deep note");
        var big = new byte[200_000];
        new Random(7).NextBytes(big);
        File.WriteAllBytes(PathOf("src", "docs", "big.bin"), big);
        Directory.CreateDirectory(PathOf("src", "empty"));
        return PathOf("src");
    }

    /// <summary>The registry the program builds.</summary>
    public static ImageFormatRegistry Registry() => RendaZo.Catalog.DefaultCatalog.Create();

    /// <summary>Writes an image the way the program saves one: staged, then swapped in.</summary>
    public static void Save(ImageFormatRegistry registry, string dest, ImageCreateRequest request, IJobContext? job = null)
    {
        var staging = ImageOutput.StagingPath(dest);
        registry.RequireCreator(dest).Create(staging, request, job);
        ImageOutput.Replace(staging, dest);
    }

    /// <summary>An ISO of the host tree, made as the program makes one.</summary>
    public string MakeIso(string name = "image.iso", string label = "TESTDISC")
    {
        var dest = PathOf(name);
        Save(Registry(), dest, new ImageCreateRequest
        {
            VolumeLabel = label,
            Items = HostDirectoryEntry.Collect(HostTree()).ToArray()
        });
        return dest;
    }

    /// <summary>Every file below a folder as relative path → bytes.</summary>
    public static Dictionary<string, byte[]> HostFiles(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .ToDictionary(path => Path.GetRelativePath(folder, path).Replace('\\', '/'), File.ReadAllBytes);

    /// <summary>Every file of an image tree as path (no leading slash) → bytes.</summary>
    public static Dictionary<string, byte[]> ImageFiles(IDirectoryEntry root) =>
        root.FlattenFiles().ToDictionary(entry => entry.FullPath.TrimStart('/'), entry =>
        {
            using var stream = entry.OpenRead();
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }, StringComparer.OrdinalIgnoreCase);

    public static void SameFiles(Dictionary<string, byte[]> expected, Dictionary<string, byte[]> actual)
    {
        Assert.Equal(expected.Keys.Order(StringComparer.OrdinalIgnoreCase), actual.Keys.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        foreach (var (path, bytes) in expected)
            Assert.True(bytes.AsSpan().SequenceEqual(actual[path]), path);
    }

    /// <summary>Runs a Debian tool the test drives and returns what it printed; a failure fails the test.</summary>
    public static string Run(string tool, params string[] arguments)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{tool} failed: {error.Result}");
        return output;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Records what work reports, as the scheduler's context would receive it.</summary>
public sealed class RecordingJob : IJobContext
{
    public List<(double Percent, string Message)> Reports { get; } = [];
    public CancellationToken CancellationToken { get; init; }
    public void Report(double percent, string message, long bytesDone = 0, long bytesTotal = 0) =>
        Reports.Add((percent, message));
}

internal static class TestEnvironment
{
    /// <summary>Settings, mount records and caches go to a private folder, never the user's own.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Isolate()
    {
        var home = Directory.CreateTempSubdirectory("rendazo-home-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }
}
