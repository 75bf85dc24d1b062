// Part of the stand-ins for the Windows audio devices: the pace at which a device plays.
using System.Diagnostics;

namespace NAudio.Wave;

internal sealed class RealTimeClock(WaveFormat format)
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _played;

    /// <summary>A buffer for about 10 ms of sound, in whole blocks.</summary>
    public byte[] NewBuffer() =>
        new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 100 / format.BlockAlign * format.BlockAlign)];

    /// <summary>Waits until these bytes, after all before them, have played.</summary>
    public void Play(int bytes)
    {
        _played += bytes;
        int wait = (int)(_played * 1000 / format.AverageBytesPerSecond - _clock.ElapsedMilliseconds);
        if (wait > 0) Thread.Sleep(wait);
    }
}
