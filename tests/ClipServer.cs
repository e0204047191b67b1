/*
 * Serves a 3-second clip made with ffmpeg from 127.0.0.1, at any path. Paths that hold "slow"
 * trickle it in small pieces so a download can be caught midway. Keeps the Referer of each request.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VideoDownloader.Tests;

public sealed class ClipServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly byte[] _clip;

    public string BaseUrl { get; }
    public ConcurrentQueue<string?> Referers { get; } = new();

    public ClipServer()
    {
        var clipPath = Path.Combine(Directory.CreateTempSubdirectory("videod-clip").FullName, "clip.mp4");
        // ffmpeg must be on PATH. It builds a test-pattern video and a sine tone, cuts them to 3 s
        // and encodes them as H.264 and AAC, and WaitForExit makes sure the file is complete
        // before it is read.
        Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25",
            "-f", "lavfi", "-i", "sine", "-t", "3", "-c:v", "libx264", "-c:a", "aac", clipPath]).WaitForExit();
        _clip = File.ReadAllBytes(clipPath);

        // Port 0 makes the system pick a free port. The probe is stopped so that HttpListener can
        // bind that port under the same prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Each request gets its own task, so a slow response does not hold up other
                // requests.
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    private async Task Serve(HttpListenerContext context)
    {
        Referers.Enqueue(context.Request.Headers["Referer"]);
        // A download is caught midway only when its path contains "slow".
        var slow = context.Request.Url!.AbsolutePath.Contains("slow");
        // A client that hangs up midway, as a killed yt-dlp does, makes the write throw
        // HttpListenerException, and that ends this response quietly.
        try
        {
            context.Response.ContentType = "video/mp4";
            context.Response.ContentLength64 = _clip.Length;
            // The clip goes out in 4096-byte pieces, with the last piece being the remainder. A
            // 10,000-byte clip, for example, is sent as 4096, 4096 and 1808 bytes. On a slow path,
            // a clip of 400 KiB takes 100 pieces, about 10 s.
            for (var offset = 0; offset < _clip.Length; offset += 4096)
            {
                await context.Response.OutputStream.WriteAsync(_clip.AsMemory(offset, Math.Min(4096, _clip.Length - offset)));
                if (slow) await Task.Delay(100);
            }
            context.Response.Close();
        }
        catch (HttpListenerException) { }
    }

    public void Dispose() => _listener.Stop();
}
