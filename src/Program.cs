/*
 * Streams live audio as raw 16 kHz, 16-bit mono PCM to standard output, from either system
 * playback (loopback) or the microphone. Status and errors go to standard error as JSON lines.
 * Capture runs until a line or end-of-input arrives on standard input, Ctrl+C is pressed, or the
 * recorder stops on its own.
 */
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;

return await RunAsync(args);

static async Task<int> RunAsync(string[] args)
{
    var sourceIndex = Array.IndexOf(args, "--source");
    // A missing or trailing --source leaves this empty, which fails the check below and exits with
    // code 2.
    var source = sourceIndex >= 0 && sourceIndex + 1 < args.Length ? args[sourceIndex + 1] : "";
    if (source is not ("system" or "microphone"))
    {
        WriteEvent("error", "音频来源必须是 system 或 microphone");
        return 2;
    }

    try
    {
        var builder = new WasapiRecorderBuilder()
            .WithFormat(new WaveFormat(16000, 16, 1))
            .WithBufferLength(50);
        if (source == "system")
        {
            builder = builder.WithLoopbackCapture();
        }

        using var stopped = new CancellationTokenSource();
        await using var recorder = builder.Build();
        var output = Console.OpenStandardOutput();
        var outputLock = new object();
        Exception? captureError = null;

        recorder.DataAvailable += (buffer, _, _, _) =>
        {
            // The lock stops chunks from interleaving if callbacks overlap, and each flush passes
            // audio on without delay.
            lock (outputLock)
            {
                output.Write(buffer);
                output.Flush();
            }
        };

        recorder.RecordingStopped += (_, eventArgs) =>
        {
            // Kept so that a capture failure is rethrown after StopRecording and reported as exit
            // code 1.
            captureError = eventArgs.Exception;
            stopped.Cancel();
        };
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Setting Cancel to true keeps the process alive, so the recorder is still stopped and
            // disposed.
            eventArgs.Cancel = true;
            stopped.Cancel();
        };

        recorder.StartRecording();
        WriteEvent("ready", source == "system" ? "电脑音频采集已启动" : "麦克风采集已启动");
        // Task.WhenAny does not throw when the delay is cancelled, so control always reaches
        // StopRecording.
        await Task.WhenAny(Task.Run(Console.In.ReadLine), Task.Delay(Timeout.Infinite, stopped.Token));
        recorder.StopRecording();
        if (captureError is not null)
        {
            throw captureError;
        }
        return 0;
    }
    catch (OperationCanceledException)
    {
        return 0;
    }
    catch (Exception error)
    {
        WriteEvent("error", error.Message);
        return 1;
    }
}

static void WriteEvent(string type, string message)
{
    // Standard error carries one JSON object per line, which keeps standard output for audio only.
    Console.Error.WriteLine(JsonSerializer.Serialize(new { type, message }));
    Console.Error.Flush();
}
