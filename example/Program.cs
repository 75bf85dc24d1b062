/*
 * Runs one of three manual checks, chosen by the first argument. It can save the first captured
 * desktop frame as a PNG and print the last frame size, stream loopback audio until Enter, or play
 * audio from a host until Enter. Anything else prints usage.
 */
using System.Drawing;
using System.Drawing.Imaging;
using UzakDestek.Client.Audio;
using UzakDestek.Client.Capture;
using UzakDestek.Client.Network;

switch (args.FirstOrDefault())
{
    case "capture" when args.Length == 2:
        using (var capture = new DxgiDesktopCapture())
        {
            var first = new TaskCompletionSource<Bitmap>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only the first frame completes the task; the await below owns and disposes that one.
            // Frames arriving after it are disposed here.
            capture.FrameCaptured += frame => { if (!first.TrySetResult(frame)) frame.Dispose(); };
            capture.Start();
            using var frame = await first.Task;
            frame.Save(args[1], ImageFormat.Png);
            Console.WriteLine($"{capture.LastFrameSize.Width}x{capture.LastFrameSize.Height}");
        }
        return 0;

    case "send" when args.Length == 1:
        using (var sender = new WasapiLoopbackSender())
        {
            sender.Start();
            Console.WriteLine($"sending {sender.Format} on TCP port {PortConstants.AudioTcp}; Enter stops");
            Console.ReadLine();
        }
        return 0;

    case "receive" when args.Length == 2:
        var host = args[1];
        var receiver = new AudioReceiver();
        await receiver.ConnectAsync(host);
        Console.WriteLine($"playing from {host}:{PortConstants.AudioTcp}; Enter stops");
        Console.ReadLine();
        receiver.Stop();
        return 0;

    default:
        Console.Error.WriteLine("usage: UzakDestek.Client.Example.exe capture FILE | send | receive HOST");
        // The guards on each case also send wrong argument counts here. For example, "receive"
        // without a host exits with 2.
        return 2;
}
