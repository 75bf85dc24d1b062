/*
 * Connects over TCP to the audio port and plays a stream of length-prefixed PCM chunks through
 * NAudio. ConnectAsync first tears down any earlier session and opens the socket. It then sets up
 * a 2-second 48 kHz 16-bit stereo buffer that feeds a WaveOutEvent, and starts ReceiveLoopAsync
 * without awaiting it. The loop reads a 4-byte length, reads that many bytes and appends them to
 * the buffer. Stop and Dispose cancel the loop and release the output device and the socket.
 */
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using NAudio.Wave;
using UzakDestek.Client.Network;

namespace UzakDestek.Client.Audio;

/// <summary>
/// Uzaktaki makineden akan 16-bit stereo akisini WaveOut cikisiyla oynatir.
/// </summary>
public sealed class AudioReceiver : IDisposable
{
    private TcpClient? _client;
    private NetworkStream? _net;
    private WaveOutEvent? _out;
    private BufferedWaveProvider? _buf;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private bool _disposed;

    public async Task ConnectAsync(string host, CancellationToken cancel = default)
    {
        // Releases any previous connection first; clearing _disposed afterwards lets the next
        // Dispose run again for this new session.
        Dispose();
        _disposed = false;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);

        _client = new TcpClient();
        await _client.ConnectAsync(host, PortConstants.AudioTcp, _cts.Token).ConfigureAwait(false);
        _client.ReceiveTimeout = 15000;
        _client.SendTimeout = 15000;
        _net = _client.GetStream();

        // At 48000 Hz, 16 bits and 2 channels the buffer takes 192000 bytes per second, so 2
        // seconds is 384000 bytes; with DiscardOnBufferOverflow, samples that do not fit are
        // dropped instead of throwing.
        _buf = new BufferedWaveProvider(new WaveFormat(48000, 16, 2))
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true
        };

        _out = new WaveOutEvent();
        try
        {
            _out.Init(_buf);
            _out.Play();
        }
        catch { /* Ses cihazi hazir degil: paketleri yine de okuyalim */ }

        // The task is kept, not awaited, so Dispose can wait on it briefly.
        _loop = ReceiveLoopAsync(_cts.Token);
    }

    public void Stop() => Dispose();

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var len = new byte[4];
        while (!ct.IsCancellationRequested && _client?.Connected == true)
        {
            try
            {
                int read = 0;
                // ReadAsync may return fewer bytes than asked, so the prefix is filled in a loop;
                // a return of 0 means the peer closed and ends the session.
                while (read < 4)
                {
                    int n = await _net!.ReadAsync(len.AsMemory(read, 4 - read), ct)
                                       .ConfigureAwait(false);
                    if (n <= 0) { Dispose(); return; }
                    read += n;
                }

                // The prefix is decoded with BitConverter, the same call WasapiLoopbackSender uses
                // to encode it; only lengths from 1 to 131072 are read as a body.
                int blen = BitConverter.ToInt32(len, 0);
                if (blen <= 0 || blen > 128 * 1024) continue;

                var buf = new byte[blen];
                int bodyRead = 0;
                while (bodyRead < blen)
                {
                    if (_net == null) { Dispose(); return; }
                    int n = await _net.ReadAsync(buf.AsMemory(bodyRead, blen - bodyRead), ct)
                                       .ConfigureAwait(false);
                    if (n <= 0) { Dispose(); return; }
                    bodyRead += n;
                }

                try { _buf?.AddSamples(buf, 0, blen); } catch { }
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                if (!ct.IsCancellationRequested)
                    await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try { _cts?.Cancel(); } catch { }
        try { _loop?.Wait(200); } catch { }
        try { _out?.Stop(); } catch { }
        try { _out?.Dispose(); } catch { }
        try { _net?.Dispose(); } catch { }
        try { _client?.Close(); } catch { }
        try { _client?.Dispose(); } catch { }
        _cts?.Dispose();

        _out = null; _buf = null; _net = null; _client = null; _loop = null; _cts = null;
    }
}
