using System.Net;
using System.Net.Sockets;
using NAudio.Wave;
using UzakDestek.Client.Audio;
using UzakDestek.Client.Network;
using Xunit;

// The capture's loop keeps pool threads busy, which would hold up the audio's socket reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UzakDestek.Client.Tests;

/// <summary>Both sides use the fixed port, so these tests run one at a time, in this one class.</summary>
public class AudioTests : IDisposable
{
    private readonly string _wav = Path.GetTempFileName();
    private readonly TcpListener _peer = new(IPAddress.Loopback, PortConstants.AudioTcp);

    public AudioTests()
    {
        Environment.SetEnvironmentVariable("WAVEOUT_WAV", _wav);
        _peer.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    }

    public void Dispose()
    {
        _peer.Stop();
        Environment.SetEnvironmentVariable("LOOPBACK_WAV", null);
        Environment.SetEnvironmentVariable("WAVEOUT_WAV", null);
        File.Delete(_wav);
    }

    /// <summary>16-bit stereo noise with no zero byte, so that silence can be told apart.</summary>
    private static byte[] Noise(int bytes)
    {
        var data = new byte[bytes];
        new Random(7).NextBytes(data);
        for (int i = 0; i < bytes; i++) data[i] |= 1;
        return data;
    }

    /// <summary>
    /// Plays samples to the receiver from the test's own peer, in 10 ms chunks, and returns what
    /// the output played once the receiver stopped.
    /// </summary>
    private async Task<byte[]?> PlayThrough(AudioReceiver receiver, byte[] samples)
    {
        await receiver.ConnectAsync("127.0.0.1");
        using (var stream = _peer.AcceptTcpClient().GetStream())
        {
            for (int at = 0; at < samples.Length; at += 1920)
            {
                int n = Math.Min(1920, samples.Length - at);
                stream.Write(BitConverter.GetBytes(n), 0, 4);
                stream.Write(samples, at, n);
            }
            Thread.Sleep(samples.Length / 192 + 500);
            receiver.Stop();
        }
        return Played(_wav);
    }

    /// <summary>The sound in a WAV file that the output has completed, silence left out; null before then.</summary>
    private static byte[]? Played(string wav)
    {
        try
        {
            using var reader = new WaveFileReader(new MemoryStream(File.ReadAllBytes(wav)));
            var data = new byte[reader.Length];
            reader.Read(data, 0, data.Length);
            return data.Where(b => b != 0).ToArray();
        }
        catch (Exception e) when (e is FormatException or EndOfStreamException) { return null; }
    }

    /// <summary>Connects to a sender whose output device plays this WAV, and returns what it streams.</summary>
    private static List<byte> SentWhilePlaying(string wav, int bytes)
    {
        Environment.SetEnvironmentVariable("LOOPBACK_WAV", wav);
        using var sender = new WasapiLoopbackSender();
        sender.Start();
        Thread.Sleep(300);

        using var client = new TcpClient("127.0.0.1", PortConstants.AudioTcp) { ReceiveTimeout = 5000 };
        var reader = new BinaryReader(client.GetStream());
        var received = new List<byte>();
        while (received.Count < bytes)
            received.AddRange(reader.ReadBytes(reader.ReadInt32()));
        return received;
    }

    [Fact]
    public void SenderStreamsWhatPlaysFromWhereTheClientConnected()
    {
        var samples = Noise(48000 * 4 * 3);
        using (var writer = new WaveFileWriter(_wav, new WaveFormat(48000, 16, 2)))
            writer.Write(samples, 0, samples.Length);
        var received = SentWhilePlaying(_wav, 48000);

        int from = samples.AsSpan().IndexOf(received.Take(64).ToArray());
        Assert.True(from > 0, "the stream should start where the client connected");
        Assert.Equal(samples.Skip(from).Take(received.Count), received);
    }

    [Fact]
    public void SenderStreamsAFloatDeviceAs48kHz16BitStereo()
    {
        using (var writer = new WaveFileWriter(_wav, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)))
            for (int i = 0; i < 44100 * 3; i++)
            {
                float sample = 0.5f * (float)Math.Sin(2 * Math.PI * 441 * i / 44100);
                writer.WriteSample(sample);
                writer.WriteSample(sample);
            }

        var bytes = SentWhilePlaying(_wav, 48000 * 4 / 2).ToArray();
        var left = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToInt16(bytes, i * 4)).ToArray();
        int rises = left.Zip(left.Skip(1), (a, b) => a < 0 && b >= 0).Count(rise => rise);
        Assert.InRange(rises, left.Length * 441 / 48000 - 2, left.Length * 441 / 48000 + 2);
        Assert.InRange(left.Max(), 16000, 16500);
    }

    [Fact]
    public async Task ReceiverPlaysTheChunksInOrder()
    {
        var samples = Noise(48000 * 4 / 2);
        _peer.Start();
        Assert.Equal(samples, await PlayThrough(new AudioReceiver(), samples));
    }

    [Fact]
    public async Task PeerClosingEndsTheReceiverAndItConnectsAgain()
    {
        _peer.Start();
        var receiver = new AudioReceiver();
        await receiver.ConnectAsync("127.0.0.1");
        _peer.AcceptTcpClient().Close();
        // the receiver ends by stopping its output, which completes the WAV file
        var until = DateTime.UtcNow.AddSeconds(5);
        while (Played(_wav) == null)
        {
            Assert.True(DateTime.UtcNow < until, "the receiver did not end when the peer closed");
            Thread.Sleep(50);
        }
        Thread.Sleep(200); // the rest of its Dispose, after the output stopped

        var samples = Noise(1920 * 5);
        Assert.Equal(samples, await PlayThrough(receiver, samples));
    }
}
