/*
 * Captures whatever plays on the default output device with WASAPI loopback and pushes each
 * captured block over TCP to at most one connected client. Start opens the listener, launches an
 * unawaited accept loop and begins recording. The capture callback and the accept loop share
 * _client and _net under _lock. Each block goes out as a 4-byte BitConverter length followed by
 * the raw bytes, and blocks recorded while no client is connected are dropped.
 */
using System.Net.Sockets;
using NAudio.Wave;
using UzakDestek.Client.Network;

namespace UzakDestek.Client.Audio;

/// <summary>
/// Varsayilan cikis cihazindaki sesi (loopback/WASAPI) TCP akisa basar.
/// Baglanti gelene kadar akisa bir sey basmaz.
/// </summary>
public sealed class WasapiLoopbackSender : IDisposable
{
    private readonly TcpListener _server;
    private TcpClient? _client;
    private NetworkStream? _net;
    private WasapiLoopbackCapture? _cap;
    private bool _disposed;
    private readonly object _lock = new();

    public WaveFormat Format { get; private set; } = new(48000, 16, 2);

    public WasapiLoopbackSender()
    {
        _server = TcpListener.Create(PortConstants.AudioTcp);
        // ReuseAddress is set here, before Start binds the socket, because the option has to be in
        // place before binding.
        _server.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    }

    public void Start()
    {
        if (_disposed) return;

        try { _server.Start(); } catch { } /* port kullanimda: istemciler baglanamaz ama kayit devam eder */
        _ = AcceptLoopAsync();
        StartCapture();
    }

    private void StartCapture()
    {
        try
        {
            _cap = new WasapiLoopbackCapture { WaveFormat = Format }; /* alici 48 kHz 16-bit stereo oynatir */
            Format = _cap.WaveFormat;

            _cap.DataAvailable += (_, e) =>
            {
                // Holding the lock keeps the accept loop from swapping _client and _net between
                // the length prefix and the payload of one block.
                lock (_lock)
                {
                    if (_net != null && _client?.Connected == true && e.BytesRecorded > 0)
                    {
                        try
                        {
                            var len = BitConverter.GetBytes(e.BytesRecorded);
                            _net.Write(len, 0, 4);
                            _net.Write(e.Buffer, 0, e.BytesRecorded);
                            _net.Flush();
                        }
                        catch
                        {
                            // Closing the client makes Connected false, so later callbacks skip
                            // sending until a new client is accepted.
                            try { _client?.Close(); } catch { _client = null; _net = null; }
                        }
                    }
                }
            };

            _cap.StartRecording();
        }
        catch { /* Ses kaydi yok: sessiz devam */ }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_disposed)
        {
            try
            {
                var client = await _server.AcceptTcpClientAsync().ConfigureAwait(false);
                client.ReceiveTimeout = 15000;
                client.SendTimeout = 15000;
                lock (_lock)
                {
                    // A new connection replaces the current one, so only the most recently
                    // accepted client receives audio.
                    try { _client?.Close(); } catch { }
                    _client = client;
                    _net = client.GetStream();
                }
            }
            catch
            {
                if (!_disposed)
                    await Task.Delay(500).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try { _cap?.StopRecording(); } catch { }
        try { _cap?.Dispose(); } catch { }
        lock (_lock)
        {
            try { _client?.Close(); } catch { }
            try { _net?.Dispose(); } catch { }
        }
        try { _server.Stop(); } catch { }
    }
}
