// Stand-in for a Windows audio device: NAudio.Wasapi's loopback capture of the default
// output device, which doesn't exist off Windows. The sound "playing" on that device is
// the WAV file named by LOOPBACK_WAV; without it the device is silent and sends nothing.
// The file's format is the device's own; a WaveFormat set before recording is converted to.
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public sealed class WasapiLoopbackCapture : IDisposable
{
    private readonly WaveFileReader? _reader;
    private WaveFormat? _format;
    private Thread? _thread;
    private volatile bool _stopped;

    public WasapiLoopbackCapture()
    {
        string? path = Environment.GetEnvironmentVariable("LOOPBACK_WAV");
        if (path != null) _reader = new WaveFileReader(path);
    }

    public WaveFormat WaveFormat
    {
        get => _format ?? _reader?.WaveFormat ?? new(48000, 16, 2);
        set => _format = value;
    }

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
        var source = Converted(_reader!, WaveFormat);
        int n;
        while (!_stopped && (n = source.Read(chunk, 0, chunk.Length)) > 0)
        {
            clock.Play(n);
            if (!_stopped) DataAvailable?.Invoke(this, new WaveInEventArgs(chunk, n));
        }
    }

    /// <summary>The sound in the given format: 16-bit PCM or IEEE float, at its rate and channels.</summary>
    private static IWaveProvider Converted(WaveFileReader reader, WaveFormat format)
    {
        if (format.Equals(reader.WaveFormat)) return reader;
        ISampleProvider samples = reader.ToSampleProvider();
        if (samples.WaveFormat.Channels == 1 && format.Channels == 2) samples = samples.ToStereo();
        if (samples.WaveFormat.Channels == 2 && format.Channels == 1) samples = samples.ToMono();
        if (samples.WaveFormat.SampleRate != format.SampleRate)
            samples = new WdlResamplingSampleProvider(samples, format.SampleRate);
        return format.Encoding == WaveFormatEncoding.IeeeFloat ? samples.ToWaveProvider() : samples.ToWaveProvider16();
    }

    public void StopRecording() => _stopped = true;

    public void Dispose()
    {
        StopRecording();
        if (_thread != Thread.CurrentThread) _thread?.Join();
        _reader?.Dispose();
    }
}
