/*
 * Captures a monitor into a fresh Bitmap per frame and raises FrameCaptured with it, at a rate
 * capped by the requested FPS. Start first tries DXGI desktop duplication on adapter 0 and the
 * chosen output; if device setup throws, it falls back to a GDI CopyFromScreen loop on the primary
 * screen. The duplication path copies each acquired frame into a CPU-readable staging texture,
 * maps it and copies it row by row into the bitmap. Stop cancels the shared token and waits
 * briefly for the loop, and Start makes a new token when the old one was cancelled, so capture can
 * be restarted.
 */
using System.Drawing;
using System.Drawing.Imaging;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using DxResult = SharpDX.Result;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace UzakDestek.Client.Capture;

/// <summary>
/// Desktop duplication: GPU uzerinden kopyala, CPU'da sadece Map + MemoryCopy.
/// </summary>
public sealed class DxgiDesktopCapture : IDisposable
{
    private Device? _device;
    private OutputDuplication? _duplication;
    private Texture2D? _desktopTexture;
    private Task? _loop;
    private CancellationTokenSource _cts = new();
    private int _outputIndex;
    private bool _running;
    private bool _disposed;

    /// <summary>
    /// Each frame is a new Bitmap that this class keeps no reference to and never disposes.
    /// </summary>
    public event Action<Bitmap>? FrameCaptured;
    public Size LastFrameSize { get; private set; }
    public bool IsRunning => _running;

    public void Start(int outputIndex = 0, int targetFps = 30)
    {
        if (_running) return;
        // A cancelled source cannot be reused, so one left by Stop is replaced before a new loop
        // starts.
        if (_cts.IsCancellationRequested) { _cts.Dispose(); _cts = new(); }

        try
        {
            CreateDeviceResources(outputIndex);
            _running = true;
            _loop = Task.Run(() => CaptureLoopAsync(targetFps, _cts.Token));
        }
        catch
        {
            /* DXGI acilamadi: GDI yedek */
            _running = true;
            _loop = Task.Run(() => GdiFallbackLoopAsync(targetFps, _cts.Token));
        }
    }

    public void Stop()
    {
        _running = false;
        try { _cts.Cancel(); } catch { }
        try { _loop?.Wait(500); } catch { }
    }

    private void CreateDeviceResources(int outputIndex)
    {
        _outputIndex = outputIndex;
        // The earlier duplication, staging texture and device are released before new ones are
        // made, so this can also rebuild after access loss.
        _duplication?.Dispose(); _duplication = null;
        _desktopTexture?.Dispose(); _desktopTexture = null;
        _device?.Dispose();
        using var factory = new Factory1();
        using var adapter = factory.GetAdapter1(0);
        using var output = adapter.GetOutput(outputIndex);
        using var output1 = output.QueryInterface<Output1>();

        _device = new Device(adapter, DeviceCreationFlags.BgraSupport,
            SharpDX.Direct3D.FeatureLevel.Level_11_0);
        _duplication = output1.DuplicateOutput(_device);
    }

    private async Task CaptureLoopAsync(int targetFps, CancellationToken ct)
    {
        // Frame period in ms after clamping FPS to 5..60: a request of 30 gives 33, 100 gives 16,
        // and 1 gives 200.
        int frameDelay = 1000 / Math.Clamp(targetFps, 5, 60);

        while (!ct.IsCancellationRequested && _running)
        {
            try
            {
                long tick = Environment.TickCount64;

                bool ok = TryAcquireNextFrame(out var frame);

                if (ok && frame != null)
                {
                    FrameCaptured?.Invoke(frame);
                }

                int elapsed = (int)(Environment.TickCount64 - tick);
                // Only the rest of the period is slept: with a 33 ms period and a 20 ms capture
                // the wait is 13 ms, and a slow frame gives 0, so the next one starts at once.
                int wait = Math.Max(0, frameDelay - elapsed);
                if (wait > 0)
                    await Task.Delay(wait, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                await Task.Delay(250, ct).ConfigureAwait(false);
            }
        }
    }

    private bool TryAcquireNextFrame(out Bitmap? frame)
    {
        frame = null;
        // A null duplication is the state left by the AccessLost branch below; the next call
        // rebuilds it for the same output.
        if (_duplication == null) CreateDeviceResources(_outputIndex); /* erisim kaybindan sonra yeniden */
        if (_duplication == null || _device == null) return false;

        try
        {
            // Waits up to 100 ms for a new desktop image; a timeout comes back as a failed result,
            // and the frame is skipped.
            DxResult hr = _duplication.TryAcquireNextFrame(100,
                out _, out SharpDX.DXGI.Resource? resource);

            if (hr.Code == SharpDX.DXGI.ResultCode.AccessLost.Code)
            {
                _duplication.Dispose(); _duplication = null;
                return false;
            }
            if (hr.Failure || resource == null)
                return false;

            try
            {
                using var tex = resource.QueryInterface<Texture2D>();
                var desc = tex.Description;

                // The staging texture is reused across frames and is only recreated when the
                // desktop size changes, for example after a resolution switch.
                if (_desktopTexture == null
                    || _desktopTexture.Description.Width != desc.Width
                    || _desktopTexture.Description.Height != desc.Height)
                {
                    _desktopTexture?.Dispose();
                    var stage = new Texture2DDescription
                    {
                        Width = desc.Width,
                        Height = desc.Height,
                        MipLevels = 1,
                        ArraySize = 1,
                        Format = desc.Format,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Staging,
                        BindFlags = BindFlags.None,
                        CpuAccessFlags = CpuAccessFlags.Read,
                        OptionFlags = ResourceOptionFlags.None
                    };
                    _desktopTexture = new Texture2D(_device, stage);
                }

                // The acquired texture is GPU-only; copying it into the Staging texture with CPU
                // read access is what lets MapSubresource read it.
                _device.ImmediateContext.CopyResource(_desktopTexture, tex);

                var map = _device.ImmediateContext.MapSubresource(
                    _desktopTexture, 0, MapMode.Read, MapFlags.None);

                try
                {
                    unsafe
                    {
                        LastFrameSize = new Size(desc.Width, desc.Height);
                        var bmp = new Bitmap(desc.Width, desc.Height,
                            PixelFormat.Format32bppArgb);
                        var data = bmp.LockBits(
                            new Rectangle(0, 0, desc.Width, desc.Height),
                            ImageLockMode.WriteOnly,
                            PixelFormat.Format32bppArgb);
                        try
                        {
                            // RowPitch of the mapped texture and Stride of the bitmap can both
                            // exceed Width * 4, so rows are copied one at a time; at a width of
                            // 1920, each copy is 7680 bytes.
                            int rowBytes = desc.Width * 4;
                            byte* src = (byte*)map.DataPointer;
                            byte* dst = (byte*)data.Scan0;
                            for (int y = 0; y < desc.Height; y++)
                            {
                                System.Buffer.MemoryCopy(src + y * map.RowPitch,
                                                         dst + y * data.Stride,
                                                         rowBytes, rowBytes);
                            }
                        }
                        finally { bmp.UnlockBits(data); }
                        frame = bmp;
                        return true;
                    }
                }
                finally
                {
                    // Unmap runs before ReleaseFrame in the outer finally, whether or not the
                    // bitmap copy succeeded.
                    _device.ImmediateContext.UnmapSubresource(_desktopTexture, 0);
                }
            }
            finally
            {
                // Every acquired frame is released, even on failure, so a held frame does not
                // block the next acquire.
                try { _duplication.ReleaseFrame(); } catch { }
                resource.Dispose();
            }
        }
        catch
        {
            /* Aktif kullanim kesintisi (Alt-Tab, DWM): false don,
               bir sonraki cagri yeniden alabilir */
            return false;
        }
    }

    private async Task GdiFallbackLoopAsync(int targetFps, CancellationToken ct)
    {
        // The GDI path caps at 30 FPS: a request for 60 gives 1000 / 30 = 33 ms.
        int frameDelay = 1000 / Math.Clamp(targetFps, 5, 30);

        while (!ct.IsCancellationRequested && _running)
        {
            try
            {
                long tick = Environment.TickCount64;
                // Without a primary screen, a fixed 1920x1080 area at the origin is captured.
                var bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds
                    ?? new Rectangle(0, 0, 1920, 1080);

                var bmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(bounds.Location, Point.Empty,
                        bounds.Size, CopyPixelOperation.SourceCopy);
                }

                LastFrameSize = bounds.Size;
                FrameCaptured?.Invoke(bmp);

                int elapsed = (int)(Environment.TickCount64 - tick);
                int wait = Math.Max(0, frameDelay - elapsed);
                if (wait > 0)
                    await Task.Delay(wait, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch { await Task.Delay(500, ct).ConfigureAwait(false); }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop runs first so the loop gets a chance to end before the device and duplication it
        // uses are disposed.
        Stop();

        try { _duplication?.Dispose(); } catch { }
        try { _desktopTexture?.Dispose(); } catch { }
        try { _device?.ImmediateContext?.ClearState(); } catch { }
        try { _device?.Dispose(); } catch { }
        _cts.Dispose();
    }
}
