// Stand-in for a Windows audio device: NAudio.WinMM's WaveOutEvent (winmm.dll), which
// doesn't exist off Windows. Like a sound card it pulls the provider at real-time pace;
// what it plays goes to the WAV file named by WAVEOUT_WAV, or nowhere without it.
namespace NAudio.Wave;

public sealed class WaveOutEvent : IDisposable
{
    private IWaveProvider? _source;
    private Thread? _thread;
    private volatile bool _stopped;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        if (_source == null) throw new InvalidOperationException("Init must be called first");
        if (_thread != null) return;
        _stopped = false;
        _thread = new Thread(PlayLoop) { IsBackground = true };
        _thread.Start();
    }

    private void PlayLoop()
    {
        var format = _source!.WaveFormat;
        string? path = Environment.GetEnvironmentVariable("WAVEOUT_WAV");
        using var writer = path == null ? null : new WaveFileWriter(path, format);
        var clock = new RealTimeClock(format);
        var buffer = clock.NewBuffer();
        int n;
        while (!_stopped && (n = _source.Read(buffer, 0, buffer.Length)) > 0)
        {
            writer?.Write(buffer, 0, n);
            clock.Play(n);
        }
    }

    public void Stop()
    {
        _stopped = true;
        if (_thread != Thread.CurrentThread) _thread?.Join();
        _thread = null;
    }

    public void Dispose() => Stop();
}
