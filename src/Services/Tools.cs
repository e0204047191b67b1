/*
 * Finds the external programs: yt-dlp and ffmpeg. The tools folder beside the app (filled by
 * scripts\setup-tools.ps1) is searched first, then every folder on PATH. Both are looked up once,
 * at first use; a null means the program was not found.
 */
using System.IO;

namespace VideoDownloader.App.Services;

public static class Tools
{
    private static readonly string ExeSuffix = OperatingSystem.IsWindows() ? ".exe" : "";

    public static string? YtDlpPath { get; } = Find("yt-dlp" + ExeSuffix);

    public static string? FfmpegDir { get; } = Path.GetDirectoryName(Find("ffmpeg" + ExeSuffix));

    private static string? Find(string fileName) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Prepend(Path.Combine(AppContext.BaseDirectory, "tools"))
            .Where(dir => dir.Length > 0)
            .Select(dir => Path.Combine(dir, fileName))
            .FirstOrDefault(File.Exists);
}
