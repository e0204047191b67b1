/*
 * One row of the download list. Folder, quality and options are fixed when the item is queued,
 * so a retry runs with the same ones. FilePath is the row's text and raises PropertyChanged;
 * the other members are set by DownloadManager only.
 */
using System.ComponentModel;

namespace VideoDownloader.App.Models;

public enum DownloadState { Waiting, Running, Done, Failed, Cancelled }

public class DownloadItem : INotifyPropertyChanged
{
    private string _filePath = "";

    public required DownloadRequest Request { get; init; }
    public required string Folder { get; init; }
    public required string Quality { get; init; }
    public required DownloadOptions Options { get; init; }
    public required string LogPath { get; init; }
    public DownloadState State { get; set; }

    /// <summary>
    /// Belongs to the current run; cancelling it kills that run's yt-dlp process tree.
    /// </summary>
    public CancellationTokenSource? Cancellation { get; set; }

    /// <summary>
    /// The folder and a name while queued; after success, the full path of the file saved.
    /// </summary>
    public string FilePath
    {
        get => _filePath;
        set
        {
            _filePath = value;
            PropertyChanged?.Invoke(this, new(nameof(FilePath)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
