/*
 * DownloadManager built the way MainWindow builds it, with the real yt-dlp and ffmpeg, against
 * the clip served from 127.0.0.1: each quality lands a file in the folder with its log, a media
 * address carries its page as referer, a cancelled download resumes on retry, and with one slot
 * a second item waits for the first.
 */
using System.Diagnostics;
using VideoDownloader.App.Models;
using VideoDownloader.App.Services;

namespace VideoDownloader.Tests;

/// <summary>
/// xUnit builds the ClipServer fixture once for the class, so ffmpeg runs once, but it builds a new
/// test object per test, so each test gets its own _folder.
/// </summary>
public class DownloadManagerTests(ClipServer server) : IClassFixture<ClipServer>
{
    /// <summary>
    /// The "new" subfolder does not exist before a run, so a successful download shows that its
    /// folder gets created.
    /// </summary>
    private readonly string _folder = Path.Combine(Directory.CreateTempSubdirectory("videod-downloads").FullName, "new");

    /// <summary>
    /// new DownloadOptions() leaves every flag false, so each run gets --no-playlist and -N 4 and
    /// no cookies or subtitles.
    /// </summary>
    private DownloadManager NewManager(string quality = "best", int maxConcurrent = 2) => new(maxConcurrent)
    {
        DownloadFolderProvider = () => _folder,
        QualityProvider = () => quality,
        OptionsProvider = () => new DownloadOptions()
    };

    // As the window's URL box queues it.
    private static DownloadRequest PageRequest(string url) =>
        new() { Type = "download", Kind = "page", PageUrl = url, Url = url, PageTitle = url };

    /// <summary>
    /// Polls every 50 ms and fails the test once 60 s have passed.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
            await Task.Delay(50);
        }
    }

    private static bool HasVideoStream(string file)
    {
        // Only video streams are listed. An audio-only file prints nothing, so the check returns
        // false.
        var probe = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-select_streams", "v",
            "-show_entries", "stream=codec_type", "-of", "csv=p=0", file]) { RedirectStandardOutput = true })!;
        var output = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();
        return output.Contains("video");
    }

    [Theory]
    [InlineData("best", true)]
    [InlineData("720p", true)]
    [InlineData("audio", false)]
    public async Task PageDownloadLandsInFolderWithLog(string quality, bool hasVideo)
    {
        var manager = NewManager(quality);
        // Kind "page" with a PageUrl makes BuildArguments pass the URL itself to yt-dlp.
        manager.Enqueue(PageRequest(server.BaseUrl + "clip.mp4"));
        var item = Assert.Single(manager.Items);
        // Before the run, FilePath is the folder joined with PageTitle. After success, it is
        // replaced by the path that yt-dlp printed.
        Assert.StartsWith(_folder, item.FilePath);

        await WaitUntil(() => manager.ActiveCount == 0);

        Assert.Equal(DownloadState.Done, item.State);
        Assert.Equal(_folder, Path.GetDirectoryName(item.FilePath));
        Assert.Equal(hasVideo, HasVideoStream(item.FilePath));
        var log = File.ReadAllText(item.LogPath);
        // The log opens with the command line, whose first word is the yt-dlp path.
        Assert.StartsWith(Tools.YtDlpPath!, log);
        Assert.EndsWith("Tamamlandı." + Environment.NewLine, log);
    }

    [Fact]
    public async Task MediaAddressSendsItsPageAsReferer()
    {
        var manager = NewManager();
        var page = server.BaseUrl + "page.html";
        // Kind "video" with both Url and PageUrl set is not a page, so yt-dlp fetches media.mp4
        // with page.html as its --referer.
        manager.Enqueue(new DownloadRequest { Type = "download", Kind = "video", Url = server.BaseUrl + "media.mp4", PageUrl = page });

        await WaitUntil(() => manager.ActiveCount == 0);

        Assert.Equal(DownloadState.Done, manager.Items[0].State);
        // page.html is never requested itself, so the referer can only have come from the media
        // request.
        Assert.Contains(page, server.Referers);
    }

    [Fact]
    public async Task CancelledDownloadCompletesOnRetry()
    {
        var manager = NewManager();
        manager.Enqueue(PageRequest(server.BaseUrl + "slow-cancel.mp4"));
        var item = manager.Items[0];
        // A .part file shows that yt-dlp is writing, and the slow path keeps it unfinished for a
        // while.
        await WaitUntil(() => Directory.Exists(_folder) && Directory.EnumerateFiles(_folder, "*.part").Any());

        manager.Cancel(item);
        // Cancel sets the state under the lock before the process is killed, so ActiveCount is
        // already 0 here.
        Assert.Equal((DownloadState.Cancelled, 0), (item.State, manager.ActiveCount));
        // A killed run ends before yt-dlp completes the file, and leaves the partial file.
        await WaitUntil(() => File.ReadAllText(item.LogPath).Contains("İptal edildi."));
        Assert.DoesNotContain("Download completed", File.ReadAllText(item.LogPath));
        Assert.NotEmpty(Directory.EnumerateFiles(_folder, "*.part"));

        // The retry keeps the same folder and output template, so yt-dlp resumes the same .part
        // file.
        manager.Retry(item);
        await WaitUntil(() => manager.ActiveCount == 0);

        Assert.Equal(DownloadState.Done, item.State);
        Assert.True(File.Exists(item.FilePath));
    }

    [Fact]
    public async Task WithOneSlotSecondItemWaitsForFirst()
    {
        var manager = NewManager(maxConcurrent: 1);
        manager.Enqueue(PageRequest(server.BaseUrl + "slow-first.mp4"));
        manager.Enqueue(PageRequest(server.BaseUrl + "slow-second.mp4"));
        var (first, second) = (manager.Items[0], manager.Items[1]);

        // While the single slot is busy, every check must find the second item still Waiting.
        while (first.State == DownloadState.Running)
        {
            Assert.Equal(DownloadState.Waiting, second.State);
            await Task.Delay(50);
        }
        await WaitUntil(() => manager.ActiveCount == 0);

        Assert.Equal((DownloadState.Done, DownloadState.Done), (first.State, second.State));
    }
}
