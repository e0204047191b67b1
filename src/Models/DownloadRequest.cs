/*
 * One download request, from the window's URL box or a pipe message such as
 * {"type":"download","kind":"page","url":"…","pageUrl":"…","pageTitle":"…"}. Type "activate"
 * only brings the window to front. Kind "page" means PageUrl is a site page for yt-dlp's
 * extractors; otherwise Url is a media address the browser saw on PageUrl.
 */
namespace VideoDownloader.App.Models;

public class DownloadRequest
{
    public string? Type { get; set; }
    public string? Kind { get; set; }
    public string? Url { get; set; }
    public string? PageUrl { get; set; }
    public string? PageTitle { get; set; }
}
