// Stand-in for a Windows audio device: NAudio.Wasapi's loopback capture of the default
// output device, which doesn't exist off Windows. The sound "playing" on that device is
// the WAV file named by LOOPBACK_WAV; without it the device is silent and sends nothing.
namespace NAudio.Wave;

public sealed class WasapiLoopbackCapture : IDisposable
{
    private readonly WaveFileReader? _reader;
    private Thread? _thread;
    private volatile bool _stopped;

    public WasapiLoopbackCapture()
    {
        string? path = Environment.GetEnvironmentVariable("LOOPBACK_WAV");
        if (path != null) _reader = new WaveFileReader(path);
    }

    public WaveFormat WaveFormat => _reader?.WaveFormat ?? new(48000, 16, 2);

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        if (_reader == null || _thread != null) return;
        _thread = new Thread(PlayOnce) { IsBackground = true };
        _thread.Start();
    }

    /// <summary>Hands the file on in chunks of about 10 ms, each once it has "played".</summary>
    private void PlayOnce()
    {
        var clock = new RealTimeClock(WaveFormat);
        var chunk = clock.NewBuffer();
        int n;
        while (!_stopped && (n = _reader!.Read(chunk, 0, chunk.Length)) > 0)
        {
            clock.Play(n);
            if (!_stopped) DataAvailable?.Invoke(this, new WaveInEventArgs(chunk, n));
        }
    }

    public void StopRecording() => _stopped = true;

    public void Dispose()
    {
        StopRecording();
        if (_thread != Thread.CurrentThread) _thread?.Join();
        _reader?.Dispose();
    }
}
