using RendaZo.Core;

namespace RendaZo.Media;

/// <summary>Audio conversion through ffmpeg; the output format follows the output file's extension.</summary>
public sealed class AudioConverter
{
    public void Convert(string input, string output, IJobContext? job)
    {
        var ctx = job.OrNull();
        ctx.Report(5, JobMessages.Ffmpeg);
        // -y overwrites, as the save dialog has already confirmed; -vn keeps only the audio of a
        // video input; -nostdin stops ffmpeg waiting on a console that is not there.
        ProcessRunner.Run("ffmpeg", "-hide_banner", "-nostdin", "-y", "-i", input, "-vn", output);
        ctx.Report(100, JobMessages.AudioConverted);
    }
}
