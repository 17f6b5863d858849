/*
 * Runs the built AudioCapture.dll through dotnet as a child process and checks what it writes to
 * its streams, pointing the named environment variable at a WAV file that the stub recorder plays
 * in place of a real device. The capture theory writes a one-second 44.1 kHz stereo signal and
 * waits for a ready event on stderr. It then reads audio from stdout, closes stdin, and expects
 * stdout to end and the exit code to be 0. The error theory expects an error event on stderr and
 * the given exit code.
 */
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

public class ProgramTests
{
    private static Process Start(string arguments, string variable, string path)
    {
        var startInfo = new ProcessStartInfo("dotnet", "AudioCapture.dll " + arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Only this one variable is set, so each source case must name the variable its recorder
        // reads.
        startInfo.Environment[variable] = path;
        return Process.Start(startInfo)!;
    }

    [Theory(Timeout = 20000)]
    [InlineData("system", "STANDIN_LOOPBACK_WAV")]
    [InlineData("microphone", "STANDIN_MICROPHONE_WAV")]
    public async Task CapturesOneSecondAndStopsWhenStdinCloses(string source, string variable)
    {
        var path = Path.GetTempFileName();
        WaveFileWriter.CreateWaveFile16(path, new SignalGenerator(44100, 2).Take(TimeSpan.FromSeconds(1)));
        using var process = Start("--source " + source, variable, path);
        var output = process.StandardOutput.BaseStream;

        Assert.Contains("\"type\":\"ready\"", await process.StandardError.ReadLineAsync());
        // ReadExactlyAsync throws if stdout ends before all 32000 bytes arrive.
        await output.ReadExactlyAsync(new byte[32000]);
        process.StandardInput.Close();
        // A read of 0 bytes means stdout hit end of stream, so the process closed its output once
        // stdin closed.
        Assert.Equal(0, await output.ReadAsync(new byte[1]));
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
    }

    [Theory]
    [InlineData("", 2)]
    [InlineData("--source microphone", 1)]
    public async Task ReportsAnErrorEvent(string arguments, int exitCode)
    {
        using var process = Start(arguments, "STANDIN_MICROPHONE_WAV", "missing.wav");

        Assert.Contains("\"type\":\"error\"", await process.StandardError.ReadToEndAsync());
        await process.WaitForExitAsync();
        Assert.Equal(exitCode, process.ExitCode);
    }
}
