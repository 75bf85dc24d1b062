/*
 * Checks that Start returns within five seconds and that frames arrive at the primary screen's
 * size, with LastFrameSize already equal when each is raised. It also checks that Stop clears
 * IsRunning and that a second Start brings frames again.
 */
using System.Drawing;
using System.Windows.Forms;
using UzakDestek.Client.Capture;
using Xunit;

namespace UzakDestek.Client.Tests;

public class CaptureTests
{
    [Fact]
    public async Task StartReturnsAndFramesOfTheScreenArriveUntilStopAndOnAStartAgain()
    {
        var screen = Screen.PrimaryScreen!.Bounds.Size;
        using var capture = new DxgiDesktopCapture();
        var sizes = new System.Collections.Concurrent.BlockingCollection<(Size Frame, Size Last)>();
        capture.FrameCaptured += frame =>
        {
            sizes.Add((frame.Size, capture.LastFrameSize));
            frame.Dispose();
        };

        // Start runs on a pool thread so a blocking Start fails the timeout instead of hanging the
        // test.
        var start = Task.Run(() => capture.Start());
        Assert.Same(start, await Task.WhenAny(start, Task.Delay(5000)));
        Assert.True(capture.IsRunning);
        for (int i = 0; i < 3; i++)
        {
            Assert.True(sizes.TryTake(out var size, 10000), "no frame arrived");
            Assert.Equal(screen, size.Frame);
            Assert.Equal(size.Frame, size.Last);
        }

        capture.Stop();
        Assert.False(capture.IsRunning);

        // Empties the queue so the wait below needs a frame added after this point.
        while (sizes.TryTake(out _)) { }
        capture.Start();
        Assert.True(sizes.TryTake(out _, 10000), "no frame arrived after starting again");
        capture.Stop();
    }
}
