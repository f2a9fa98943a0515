/*
 * Runs a console program without a window, waits for it, and returns its standard output or throws
 * ImageFormatException.
 */
using System.Diagnostics;
using RendaZo.Core;

namespace RendaZo.Media;

internal static class ProcessRunner
{
    public static string Run(string fileName, params string[] arguments)
    {
        var start = new ProcessStartInfo { FileName = fileName, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new ImageFormatException($"Failed to start {fileName}.");
        // Both streams are read concurrently and before WaitForExit, so a child that fills either
        // pipe buffer is not left waiting for a reader.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        var stdout = output.GetAwaiter().GetResult();
        var stderr = error.GetAwaiter().GetResult();
        // The error message prefers stderr, then stdout, then "<name> failed (<code>)".
        if (process.ExitCode != 0) throw new ImageFormatException(string.IsNullOrWhiteSpace(stderr) ? string.IsNullOrWhiteSpace(stdout) ? $"{fileName} failed ({process.ExitCode})." : stdout : stderr);
        return stdout;
    }
}
