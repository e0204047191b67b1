/*
 * Runs the download list with yt-dlp. Enqueue adds an item to Items on the caller's (UI) thread
 * and queues it; at most maxConcurrent yt-dlp processes run at once and the rest wait in order.
 * Folder, quality and options are read from the providers when an item is queued and kept for
 * its retries, which write to the same file name so yt-dlp resumes the partial file. Each item has
 * one log in the settings folder: the command line, all that yt-dlp prints and how the run ended.
 * Cancelling kills the yt-dlp process tree and leaves partial files in place.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using VideoDownloader.App.Models;

namespace VideoDownloader.App.Services;

public class DownloadManager(int maxConcurrent)
{
    private static readonly string LogFolder =
        Path.Combine(Path.GetDirectoryName(AppSettings.SettingsPath)!, "logs");

    private readonly object _lock = new();
    private readonly List<DownloadItem> _waiting = new();
    private int _running;

    public ObservableCollection<DownloadItem> Items { get; } = new();
    public required Func<string> DownloadFolderProvider { get; init; }
    public required Func<string> QualityProvider { get; init; }
    public required Func<DownloadOptions> OptionsProvider { get; init; }

    /// <summary>
    /// Items waiting or running. A cancelled item stops counting at once, before its process ends.
    /// </summary>
    public int ActiveCount => Items.Count(IsActive);

    private static bool IsActive(DownloadItem item) => item.State is DownloadState.Waiting or DownloadState.Running;

    public void Enqueue(DownloadRequest request)
    {
        var folder = DownloadFolderProvider();
        var item = new DownloadItem
        {
            Request = request,
            Folder = folder,
            Quality = QualityProvider(),
            Options = OptionsProvider(),
            LogPath = Path.Combine(LogFolder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Items.Count}.log"),
            FilePath = Path.Combine(folder,
                new[] { request.PageTitle, request.PageUrl, request.Url }.First(s => !string.IsNullOrWhiteSpace(s))!)
        };
        Items.Add(item);
        Queue(item);
    }

    public void Cancel(DownloadItem item)
    {
        lock (_lock)
        {
            if (!IsActive(item)) return;
            _waiting.Remove(item);
            item.State = DownloadState.Cancelled;
            item.Cancellation?.Cancel();
        }
    }

    public void Retry(DownloadItem item)
    {
        if (item.State is DownloadState.Failed or DownloadState.Cancelled) Queue(item);
    }

    public void CancelAll()
    {
        foreach (var item in Items) Cancel(item);
    }

    private void Queue(DownloadItem item)
    {
        lock (_lock)
        {
            item.State = DownloadState.Waiting;
            _waiting.Add(item);
        }
        StartWaiting();
    }

    private void StartWaiting()
    {
        lock (_lock)
        {
            while (_running < maxConcurrent && _waiting.Count > 0)
            {
                var item = _waiting[0];
                _waiting.RemoveAt(0);
                item.State = DownloadState.Running;
                var cancellation = item.Cancellation = new();
                _running++;
                Task.Run(() => Run(item, cancellation.Token));
            }
        }
    }

    private void Run(DownloadItem item, CancellationToken token)
    {
        var exitCode = -1;
        try
        {
            Directory.CreateDirectory(LogFolder);
            if (Tools.YtDlpPath is null)
                Log(item, "yt-dlp bulunamadı.");
            else
                exitCode = RunYtDlp(item, Tools.YtDlpPath, token);
        }
        catch (Exception ex)
        {
            Log(item, ex.Message);
        }
        finally
        {
            Log(item, token.IsCancellationRequested ? "İptal edildi."
                : exitCode == 0 ? "Tamamlandı." : $"Başarısız (çıkış kodu {exitCode}).");
            lock (_lock)
            {
                _running--;
                // A cancelled run leaves the state to Cancel, and to a retry that may already run.
                if (!token.IsCancellationRequested)
                    item.State = exitCode == 0 ? DownloadState.Done : DownloadState.Failed;
            }
            StartWaiting();
        }
    }

    private int RunYtDlp(DownloadItem item, string ytDlpPath, CancellationToken token)
    {
        var startInfo = new ProcessStartInfo(ytDlpPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
        startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        var arguments = BuildArguments(item);
        arguments.ForEach(startInfo.ArgumentList.Add);
        Log(item, string.Join(" ", arguments.Prepend(ytDlpPath).Select(a => a.Contains(' ') ? $"\"{a}\"" : a)));

        // --print makes yt-dlp quiet, so stdout holds only the saved paths; -v sends its log to stderr.
        string? savedPath = null;
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            savedPath = e.Data;
            Log(item, e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null) Log(item, e.Data);
        };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using (token.Register(() => process.Kill(entireProcessTree: true)))
            process.WaitForExit();
        if (process.ExitCode == 0 && savedPath is not null) item.FilePath = savedPath;
        return process.ExitCode;
    }

    private static List<string> BuildArguments(DownloadItem item)
    {
        var request = item.Request;
        var options = item.Options;
        // A page goes through yt-dlp's site extractors; a media address gets its page as referer.
        var isPage = !string.IsNullOrWhiteSpace(request.PageUrl) &&
                     (request.Kind == "page" || string.IsNullOrWhiteSpace(request.Url));
        var arguments = new List<string> { "-v", "--print", "after_move:filepath" };
        if (Tools.FfmpegDir is not null) arguments.AddRange(["--ffmpeg-location", Tools.FfmpegDir]);
        if (item.Quality == "audio")
            arguments.Add("-x");
        else
        {
            arguments.AddRange(["-f", "bv*+ba/b", "--merge-output-format", "mp4"]);
            // -S only prefers heights up to the limit, so a source without heights still downloads.
            if (item.Quality is "1080p" or "720p" or "480p")
                arguments.AddRange(["-S", "res:" + item.Quality.TrimEnd('p')]);
        }
        // One browser: Firefox, whose cookie store yt-dlp can still read on Windows.
        if (options.UseBrowserCookies) arguments.AddRange(["--cookies-from-browser", "firefox"]);
        if (options.DownloadSubtitles) arguments.Add("--write-subs");
        arguments.Add(options.AllowPlaylist ? "--yes-playlist" : "--no-playlist");
        if (!options.SingleConnection) arguments.AddRange(["-N", "4"]);
        if (!isPage && !string.IsNullOrWhiteSpace(request.PageUrl))
            arguments.AddRange(["--referer", request.PageUrl]);
        // Title and id give every playlist entry its own name, and a retry the same one.
        arguments.AddRange(["-o", Path.Combine(item.Folder, "%(title)s [%(id)s].%(ext)s"),
            isPage ? request.PageUrl! : request.Url!]);
        return arguments;
    }

    /// <summary>
    /// Ignores I/O errors, as AppSettings.Save does, so a run always reaches its end state.
    /// </summary>
    private static void Log(DownloadItem item, string line)
    {
        try
        {
            lock (item) File.AppendAllText(item.LogPath, line + Environment.NewLine);
        }
        catch { }
    }
}
