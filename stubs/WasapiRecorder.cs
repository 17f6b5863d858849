// Stand-in for NAudio.Wasapi's recorder off Windows: the endpoint plays a WAV file (see README.md).
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.CoreAudioApi;

public delegate void CaptureDataAvailableHandler(ReadOnlySpan<byte> buffer, int flags, long devicePosition, long qpcPosition);

public class WasapiRecorderBuilder(WaveFormat? format = null, int bufferMilliseconds = 0, string variable = "STANDIN_MICROPHONE_WAV")
{
    public WasapiRecorderBuilder WithFormat(WaveFormat waveFormat) => new(waveFormat, bufferMilliseconds, variable);

    public WasapiRecorderBuilder WithBufferLength(int milliseconds) => new(format, milliseconds, variable);

    public WasapiRecorderBuilder WithLoopbackCapture() => new(format, bufferMilliseconds, "STANDIN_LOOPBACK_WAV");

    public WasapiRecorder Build() => new(variable, format!, bufferMilliseconds);
}

public class WasapiRecorder(string variable, WaveFormat format, int bufferMilliseconds) : IAsyncDisposable
{
    private readonly CancellationTokenSource stopping = new();
    private Task capture = Task.CompletedTask;

    public event CaptureDataAvailableHandler? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    // Capture ends on StopRecording() or on a failure; RecordingStopped follows on its own thread.
    public void StartRecording() => capture = Task.Run(Capture)
        .ContinueWith(ended => RecordingStopped?.Invoke(this, new StoppedEventArgs(ended.Exception?.InnerException)));

    public void StopRecording() => stopping.Cancel();

    public async ValueTask DisposeAsync()
    {
        StopRecording();
        await capture;
    }

    private void Capture()
    {
        using var reader = new WaveFileReader(Environment.GetEnvironmentVariable(variable)
            ?? throw new InvalidOperationException($"{variable} is not set"));
        var audio = new WdlResamplingSampleProvider(reader.ToSampleProvider().ToMono(), format.SampleRate)
            .ToWaveProvider16();
        var buffer = new byte[format.AverageBytesPerSecond * bufferMilliseconds / 1000];
        do
        {
            var read = audio.Read(buffer);
            if (read > 0)
            {
                DataAvailable?.Invoke(buffer.AsSpan(0, read), 0, 0, 0);
            }
        }
        while (!stopping.Token.WaitHandle.WaitOne(bufferMilliseconds));
    }
}
