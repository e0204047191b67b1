/*
 * The window's four option checkboxes, copied into each item when it is queued.
 */
namespace VideoDownloader.App.Models;

public class DownloadOptions
{
    public bool UseBrowserCookies { get; set; }
    public bool DownloadSubtitles { get; set; }
    public bool AllowPlaylist { get; set; }
    public bool SingleConnection { get; set; }
}
