/*
 * AppSettings against a settings.json in the temporary config folder: a save loads back, and a
 * missing or broken file gives the defaults.
 */
using VideoDownloader.App.Services;

namespace VideoDownloader.Tests;

public class AppSettingsTests
{
    [Fact]
    public void SavedSettingsLoadBack()
    {
        // Every field is set to a value the test can then read back, so a property that fails to
        // round-trip through the file shows up in one of the two asserts below.
        new AppSettings
        {
            DownloadFolder = "/tmp/videod-downloads",
            MaxConcurrent = 3,
            Quality = "720p",
            UseBrowserCookies = true,
            DownloadSubtitles = true,
            AllowPlaylist = true,
            SingleConnection = true
        }.Save();

        var loaded = AppSettings.Load();

        Assert.Equal(("/tmp/videod-downloads", 3, "720p"), (loaded.DownloadFolder, loaded.MaxConcurrent, loaded.Quality));
        // Because the four flags are joined with &&, any one that loads back false fails the test,
        // but the message does not say which one.
        Assert.True(loaded.UseBrowserCookies && loaded.DownloadSubtitles && loaded.AllowPlaylist && loaded.SingleConnection);
    }

    [Fact]
    public void MissingOrBrokenFileGivesDefaults()
    {
        var defaults = new AppSettings();
        // Saving first puts a real file at SettingsPath, and the next line then overwrites it with
        // text that is not valid JSON.
        defaults.Save();
        File.WriteAllText(AppSettings.SettingsPath, "{ not json");
        // Assert.Equivalent compares member values rather than references, so a freshly built
        // AppSettings can stand as the expected defaults.
        Assert.Equivalent(defaults, AppSettings.Load());

        File.Delete(AppSettings.SettingsPath);
        // With the file deleted, Load now meets the missing-file case.
        Assert.Equivalent(defaults, AppSettings.Load());
    }
}
