/*
 * Registers ISO and IMG images with the core: CanOpen accepts only existing files whose volume
 * descriptors pass IsoProbe, and treats read or permission errors as a no, while opening and
 * creating hand off to IsoImageSession and IsoWriter.
 */
using RendaZo.Core;

namespace RendaZo.Formats.Iso;

public sealed class IsoImageFormat : IImageFormat
{
    public string Name => "ISO";

    public IReadOnlyList<string> Extensions { get; } = [".iso", ".img"];

    public bool CanCreate => true;

    public bool CanOpen(string path)
    {
        if (!File.Exists(path)) return false;
        // The extension is not trusted; the volume descriptor signatures decide.
        try { return IsoProbe.HasSignature(path); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public IImageSession Open(string path) => IsoImageSession.Open(path);

    public void Create(string outputPath, ImageCreateRequest request, IJobContext? job = null) => IsoWriter.Write(outputPath, request, job);
}
